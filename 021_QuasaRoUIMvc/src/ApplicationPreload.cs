/*
 * Starts the shared ApplicationBootstrapper when the host preloads the application, so startup
 * runs before the first request. Start ignores any repeated calls.
 */
using System.Web.Hosting;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// ApplicationPreload
    /// </summary>
    public class ApplicationPreload : IProcessHostPreloadClient
    {
        /// <summary>
        /// Preload
        /// </summary>
        /// <param name="parameters"></param>
        public void Preload(string[] parameters)
        {
            ApplicationBootstrapper.Instance.Start();
            LogManager.GetLogger(typeof(ApplicationPreload)).Debug($"Preload called start");
        }
    }
}
