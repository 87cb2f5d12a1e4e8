/*
 * Forwards both virtual path provider lookups to EPiServer's static VirtualPathHandler, so callers
 * can hold an IVirtualPathHandler instead of the static class. The private constructor leaves the
 * static Instance as the only object created here.
 */
using System.Web.Hosting;
using EPiServer.Web.Hosting;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
    internal class VirtualPathHandlerWrapper : IVirtualPathHandler
    {
        public static VirtualPathHandlerWrapper Instance = new VirtualPathHandlerWrapper();

        public string VirtualPathForProvider(VirtualPathProvider provider)
        {
            return VirtualPathHandler.VirtualPathForProvider(provider);
        }

        public VirtualPathProvider GetProvider(string providerName)
        {
            return VirtualPathHandler.GetProvider(providerName);
        }

        private VirtualPathHandlerWrapper()
        {
        }
    }

}
