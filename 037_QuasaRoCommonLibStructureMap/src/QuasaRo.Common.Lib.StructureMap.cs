/*
 * Keeps a process-wide StructureMap container, built lazily on first use, behind static resolve
 * helpers; Initialize and Dispose swap in a new lazy holder so later calls see a fresh empty
 * container.
 */
using System;
using System.Threading;
using StructureMap;

namespace QuasaRo.Common.Lib.StructureMap
{
    public static class ContainerExtensions
    {
        /// <summary>
        /// Builds T with its parameterless constructor and lets it register into the given
        /// container.
        /// </summary>
        public static void Configure<T>(this IContainer container) where T : IContainerConfigurator, new()
        {
            var configurator = new T();
            configurator.ConfigureContainer(container);
        }
    }

    public static class IVObjectFactory
    {
        private static Lazy<Container> _containerBuilder = new Lazy<Container>(DefaultContainer, LazyThreadSafetyMode.ExecutionAndPublication);

        public static IContainer Container => _containerBuilder.Value;

        static Container DefaultContainer()
        {
            return new Container(x => { });
        }

        public static T GetInstance<T>()
        {
            return Container.GetInstance<T>();
        }

        public static object GetInstance(Type type)
        {
            return Container.GetInstance(type);
        }

        public static void Initialize(Action<ConfigurationExpression> action)
        {
            // Swapping the holder first means the action configures a new empty container; the old
            // one is left undisposed.
            _containerBuilder = new Lazy<Container>(DefaultContainer, LazyThreadSafetyMode.ExecutionAndPublication);
            Container.Configure(action);
        }

        public static T TryGetInstance<T>()
        {
            return Container.TryGetInstance<T>();
        }

        public static void Dispose()
        {
            // Reading Container first captures the live instance, creating one if none exists, so
            // it is the one disposed.
            var container = Container;
            _containerBuilder = new Lazy<Container>(DefaultContainer, LazyThreadSafetyMode.ExecutionAndPublication);
            container.Dispose();
        }
    }

    public interface IContainerConfigurator
    {
        void ConfigureContainer(IContainer container);
    }
}
