/*
 * Creates MVC controllers from the StructureMap container. It first uses the type that MVC's route
 * lookup resolves, then the named IController registration under the lower-cased controller name.
 * If the container throws StructureMapException, creation falls back to the default factory.
 */
using StructureMap;
using System;
using System.Web.Mvc;
using System.Web.Routing;

namespace QuasaRo.UI.Mvc.Core
{
    public class StructureMapControllerFactory : DefaultControllerFactory
    {
        private readonly IContainer _container;

        [CLSCompliant(false)]
        public StructureMapControllerFactory(IContainer container)
        {
            this._container = container;
        }


        public override IController CreateController(RequestContext requestContext, String controllerName)
        {
            try
            {
                // the route's area/namespaces choose among controllers of the same name (Default, Settings)
                var controllerType = GetControllerType(requestContext, controllerName);
                if (controllerType != null) return (IController)_container.GetInstance(controllerType);
                // Matches the instance names that UiContainerConfigurator registers: the class
                // name without "Controller", lower-cased. For example, LibraryController is
                // registered as "library".
                var controller = controllerName.ToLowerInvariant();
                return _container.GetInstance<IController>(controller);
            }
            catch (StructureMapException)
            {
                return base.CreateController(requestContext, controllerName);
            }
        }
    }
}
