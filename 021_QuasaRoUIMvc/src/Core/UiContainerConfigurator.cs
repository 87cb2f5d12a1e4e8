/*
 * Registers the UI assembly with StructureMap. The scan uses default conventions over the assembly
 * containing LibraryController and picks up its registries. Every IController is registered under
 * its class name without "Controller", lower-cased. ModelMetadataProvider resolves to MVC's
 * current provider instance.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.Web.Security;
using StructureMap;
using System.Web;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Core
{
    public class UiContainerConfigurator : IContainerConfigurator
    {
        public void ConfigureContainer(IContainer container)
        {

            container.Configure(x =>
            {
                x.Scan(y =>
                {
                    y.WithDefaultConventions();
                    y.AssemblyContainingType(typeof(LibraryController));
                    // Replace removes every occurrence of "Controller" in the name, not just a
                    // trailing one.
                    y.AddAllTypesOf<IController>().NameBy(c => c.Name.Replace("Controller", string.Empty).ToLower());
                    y.LookForRegistries();
                });

                x.For<ModelMetadataProvider>().Use(ModelMetadataProviders.Current);
                
            });
        }
    }
}
