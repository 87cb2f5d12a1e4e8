using System.Web.Hosting;

namespace QuasaRo.EPiServer.Common.Helpers
{
    /// <summary>
    /// Interface for handling virtual paths
    /// </summary>
    public interface IVirtualPathHandler
    {
        /// <summary>
        /// Gets the virtual path for provider.
        /// </summary>
        /// <param name="provider">The provider.</param>
        /// <returns></returns>
        string VirtualPathForProvider(VirtualPathProvider provider);

        /// <summary>
        /// Gets virtual path provider by name. If no provider is found with the supplied name the default provider is returned.
        /// </summary>
        /// <param name="providerName">Name of the provider.</param>
        /// <returns></returns>
        VirtualPathProvider GetProvider(string providerName);
    }
}
