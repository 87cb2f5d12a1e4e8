/*
 * Adapts a StructureMap container to MVC's IDependencyResolver, which is why a null container is
 * rejected at construction. Classes, including unregistered concrete ones, are built with
 * GetInstance. Any other type, such as an interface, goes through TryGetInstance, which yields
 * null when the type is not registered. GetServices returns every registered instance.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Mvc;
using StructureMap;

namespace QuasaRo.UI.Mvc.Core
{
    public class StructureMapDependencyResolver : IDependencyResolver
    {
        private readonly IContainer _container;

        public StructureMapDependencyResolver(IContainer container)
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            _container = container;
        }

        public object GetService(Type serviceType)
        {
            // Abstract classes count as classes here, so an unregistered one goes to GetInstance
            // and throws rather than returning null.
            return !serviceType.IsClass ? GetInterfaceService(serviceType) : GetPossiblyUnregisteredConcreteService(serviceType);
        }
        
        private object GetPossiblyUnregisteredConcreteService(Type serviceType)
        {
            return _container.GetInstance(serviceType);
        }

        private object GetInterfaceService(Type serviceType)
        {
            return _container.TryGetInstance(serviceType);
        }

        public IEnumerable<Object> GetServices(Type serviceType)
        {
            return _container.GetAllInstances(serviceType).Cast<object>();
        }
    }
}
