/*
 * A CMS initialization module that runs after the framework's InitializationModule, stores itself
 * in the static Instance property, and sets the SDK publish identifier from site configuration.
 * Uninitialize clears Instance again.
 */
using EPiServer.Framework;
using EPiServer.Framework.Initialization;
using EPiServer.Web;
using QuasaRo.Client;
using QuasaRo.EPiServer.Common;
using log4net;

namespace QuasaRo.EPiServer
{
    [InitializableModule]
    [ModuleDependency(typeof(InitializationModule))]
    public class QuasaRoModule : IInitializableModule
    {
        private static ILog Log = LogManager.GetLogger(typeof(QuasaRoModule));

        public static QuasaRoModule Instance
        {
            get;
            private set;
        }

        #region IInitializableModule Members


        public void Preload(string[] parameters)
        {

        }

        public void Uninitialize(InitializationEngine context)
        {
            Instance = null;
           
        }
        #endregion

        public void Initialize(InitializationEngine context)
        {
            Log.Debug("Initialize");

            Instance = this;
            
            // The configured site URL, as a string, becomes ClientFactory's publish identifier.
            ClientFactory.SdkPublishIdentifier = global::EPiServer.Configuration.Settings.Instance.SiteUrl.ToString();
        }
    }
}
