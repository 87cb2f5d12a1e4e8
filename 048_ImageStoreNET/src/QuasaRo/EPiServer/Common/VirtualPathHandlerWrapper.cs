/*
 * Forwards both IVirtualPathHandler calls unchanged to EPiServer's static VirtualPathHandler, so
 * callers can depend on the interface through the shared Instance instead of the static class.
 */
using System.Web.Hosting;
using QuasaRo.EPiServer.Common.Helpers;
using EPiServer.Web.Hosting;

namespace QuasaRo.EPiServer.Common
{
  internal class VirtualPathHandlerWrapper : IVirtualPathHandler
  {
    public static VirtualPathHandlerWrapper Instance = new VirtualPathHandlerWrapper();
    private VirtualPathHandlerWrapper()
    {
      
    }
    #region Implementation of IVirtualPathHandler

    public string VirtualPathForProvider( VirtualPathProvider provider )
    {
      return VirtualPathHandler.VirtualPathForProvider( provider );
    }

    public VirtualPathProvider GetProvider( string providerName )
    {
      return VirtualPathHandler.GetProvider( providerName );
    }

    #endregion
  }
}
