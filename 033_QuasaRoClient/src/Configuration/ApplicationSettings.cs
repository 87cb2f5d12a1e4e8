/*
 * Keeps a lazily created, process-wide settings object that reads the external and internal URLs
 * from app settings on first access and caches them. ApiAddress is derived from InternalUrl.
 * Setting InternalUrl clears the derived address so the next read rebuilds it. Reset clears all
 * three values so the next reads go back to the settings source.
 */
using System;
using System.Collections.Specialized;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Lib.Web;

namespace QuasaRo.Client.Configuration
{
    [Obsolete("Use QuasaRoClientOptions or QuasaRoClientConfigUtil instead")]
    public class ApplicationSettings : ApplicationSettingsBase
    {
        private static ApplicationSettings _applicationSettings;
        private string _externalUrl;
        private string _internalUrl;
        private string _apiAddress;

        /// <summary>
        /// Created on first access with no appSettings collection, so the base class gets null.
        /// </summary>
        public static ApplicationSettings Instance =>
            _applicationSettings ?? (_applicationSettings = new ApplicationSettings());

        private const string ExternalUrlKey = "iv:externalUrl";

        public string ExternalUrl
        {
            // A null result is not cached, so each later get calls GetAppSetting again until it
            // returns a value.
            get => _externalUrl ?? (_externalUrl = GetAppSetting(ExternalUrlKey));
            set => _externalUrl = value;
        }

        private const string InternalUrlKey = "iv:internalUrl";

        public string InternalUrl
        {
            get => _internalUrl ?? (_internalUrl = GetAppSetting(InternalUrlKey));
            set
            {
                _internalUrl = value;
                // Clears the derived address so ApiAddress is rebuilt from the new internal URL on
                // its next read.
                _apiAddress = null;
            }
        }

        public string ApiAddress
        {
            get
            {
                if (_apiAddress == null && !String.IsNullOrWhiteSpace(InternalUrl))
                {
                    _apiAddress = new Uri(new Uri(VirtualPathUtility.AppendTrailingSlash(InternalUrl), UriKind.Absolute), "apiv2").ToUrl();
                }

                return _apiAddress;
            }
            set => _apiAddress = value;
        }

        public ApplicationSettings(NameValueCollection appSettings = null) : base(appSettings)
        {
        }

        public void Reset()
        {
            _apiAddress = null;
            _externalUrl = null;
            _internalUrl = null;
        }
    }
}
