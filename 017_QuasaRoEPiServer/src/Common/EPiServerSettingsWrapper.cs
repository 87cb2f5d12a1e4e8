/*
 * Adapts EPiServer's Settings to IEPiServerSettings and exposes only the site URL. The shared
 * Instance has no settings of its own and reads Settings.Instance on each access, while the public
 * constructor binds one given Settings object.
 */
using System;
using EPiServer.Configuration;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
    internal class EPiServerSettingsWrapper : IEPiServerSettings
    {
        public static EPiServerSettingsWrapper Instance = new EPiServerSettingsWrapper();
        readonly Settings _settings;

        private Settings Settings
        {
            get
            {
                // This is null only for the shared Instance, because the public constructor
                // rejects null.
                if (_settings != null) return _settings;
                return Settings.Instance;
            }
        }

        public Uri SiteUrl
        {
            get { return Settings.SiteUrl; }
        }

        private EPiServerSettingsWrapper()
        {
        }

        public EPiServerSettingsWrapper(Settings settings)
        {
            if (settings == null) throw new ArgumentNullException("settings");

            _settings = settings;
        }
    }
}
