namespace QuasaRo.Common.Lib.StructureMap
{
    using global::StructureMap;

    /// <summary>
    /// A StructureMap boot strapper class that helps linking with QuasaRo!
    /// </summary>
    /// <typeparam name="TContainerConfigurator">
    /// The type of the container configurator.
    /// </typeparam>
    [System.Obsolete("Use IContainer.Configure<T>() instead.")] 
    public class StructureMapBootStrapper<TContainerConfigurator> : IBootstrapper 
        where TContainerConfigurator : IContainerConfigurator, new()
    {
        /// <summary>
        /// The bootstrap structure map.
        /// </summary>
        public void BootstrapStructureMap()
        {
            // Configuration is applied to the shared IVObjectFactory container, not a fresh one,
            // so every call adds to the same registrations the rest of the program resolves from.
            var container = IVObjectFactory.Container;
            new TContainerConfigurator().ConfigureContainer(container);
        }

        ///<summary>
        /// Calls the bootstrapper code
        /// </summary>
        public static void Bootstrap()
        {
            // Each call builds a new configurator through the new() constraint and configures the
            // shared container again.
            new StructureMapBootStrapper<TContainerConfigurator>().BootstrapStructureMap();
        }
    }
}
