/*
 * Exposes the EPiServer site URL through IEPiServerSettings. The value comes from a Settings
 * object passed to the constructor or, for the shared Instance, from the global Settings.Instance.
 */
using System;
using EPiServer.Configuration;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
    /// <summary>
    /// Wrapper class for simplification of different versions of EPiServer
    /// </summary>
    internal class EPiServerSettingsWrapper : IEPiServerSettings
    {
        public static EPiServerSettingsWrapper Instance = new EPiServerSettingsWrapper();
        private readonly Settings _settings;

        /// <summary>
        /// When no Settings was injected, every read falls back to Settings.Instance. In the shown
        /// code that happens only for the shared Instance built by the private constructor.
        /// </summary>
        private Settings Settings
        {
            get { return _settings ?? Settings.Instance; }
        }


        public Uri SiteUrl
        {
            get
            {
                return Settings.SiteUrl;
            }
        }

        private EPiServerSettingsWrapper() { }

        public EPiServerSettingsWrapper(Settings settings)
        {
            if (settings == null)
            {
                throw new ArgumentNullException("settings");
            }

            _settings = settings;
        }
    }
}
