/*
 * Puts EPiServer's static VirtualPathHandler behind IVirtualPathHandler so it can be passed to
 * ScriptHelper as a dependency. Both methods forward directly, and the private constructor leaves
 * the static Instance as the way to get one.
 */
using System.Web.Hosting;
using EPiServer.Web.Hosting;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
    internal class VirtualPathHandlerWrapper : IVirtualPathHandler
    {
        public static VirtualPathHandlerWrapper Instance = new VirtualPathHandlerWrapper();

        private VirtualPathHandlerWrapper()
        {
        }

        public string VirtualPathForProvider(VirtualPathProvider provider)
        {
            return VirtualPathHandler.VirtualPathForProvider(provider);
        }

        public VirtualPathProvider GetProvider(string providerName)
        {
            return VirtualPathHandler.GetProvider(providerName);
        }
    }
}
