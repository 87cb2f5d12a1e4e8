using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using StructureMap.Building.Interception;
using StructureMap.Pipeline;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Wraps repository instances in the caching decorator CachedRepositoryRegistry found for their
    /// interface. Left out of the container when the repository cache is disabled.
    /// </summary>
    public class CacheInterceptorPolicy : IInterceptorPolicy
    {
        private static readonly ConcurrentDictionary<Type, Type> Decorators = new ConcurrentDictionary<Type, Type>();

        public static CacheInterceptorPolicy Default { get; set; }

        public string Description => "Adds repository caching decorators";

        internal static void RegisterDecorator(Type pluginType, Type decoratorType)
        {
            Decorators[pluginType] = decoratorType;
        }

        public IEnumerable<IInterceptor> DetermineInterceptors(Type pluginType, Instance instance)
        {
            if (Decorators.TryGetValue(pluginType, out var decoratorType) && instance.ReturnedType != decoratorType)
            {
                yield return new DecoratorInterceptor(pluginType, decoratorType);
            }
        }
    }
}
