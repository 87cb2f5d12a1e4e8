using System.Globalization;
using System.Resources;
using System.Web.Compilation;

namespace Resources
{
    /// <summary>
    /// The resource provider factory of web.config (system.web/globalization resourceProviderFactoryType):
    /// HttpContext.GetGlobalResourceObject(classKey, key) reads "Resources.&lt;classKey&gt;" from this assembly, the global
    /// resources as the build makes them (Mono's run-time compile of App_GlobalResources fails, and its default
    /// provider then finds nothing). Local resources are left to the default provider (null).
    /// </summary>
    public sealed class GlobalResourceProviderFactory : ResourceProviderFactory
    {
        public override IResourceProvider CreateGlobalResourceProvider(string classKey)
        {
            // Mono passes "Resources.<classKey>", .NET the class key alone
            var baseName = classKey.StartsWith("Resources.") ? classKey : "Resources." + classKey;
            return new GlobalResourceProvider(new ResourceManager(baseName, typeof(GlobalResourceProviderFactory).Assembly));
        }

        public override IResourceProvider CreateLocalResourceProvider(string virtualPath)
        {
            return null;
        }

        private sealed class GlobalResourceProvider : IResourceProvider
        {
            private readonly ResourceManager _resourceManager;

            public GlobalResourceProvider(ResourceManager resourceManager)
            {
                _resourceManager = resourceManager;
            }

            public object GetObject(string resourceKey, CultureInfo culture)
            {
                return _resourceManager.GetObject(resourceKey, culture);
            }

            public IResourceReader ResourceReader
            {
                get { return null; }
            }
        }
    }
}
