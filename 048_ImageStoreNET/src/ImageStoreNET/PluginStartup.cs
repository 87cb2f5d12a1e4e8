/*
 * Registers an HTTP module whose Init and Dispose both do nothing, so loading it adds no request
 * handling.
 */
using System.Web;
using EPiServer;
using EPiServer.Web;
using log4net.Util.TypeConverters;

namespace ImageStoreNET
{
    public class PluginStartup : IHttpModule 
    {
        #region IHttpModule Members

        public void Init(HttpApplication objApp)
        {
        }

        public void Dispose()
        {
        }

        #endregion
    }
}
