/*
 * Turns the saved connection settings into a QuasaRo client and keeps one client alive until
 * something relevant changes. The static Instance loads its values from the user Settings store.
 * GetOrCreateClient normalizes the URL, validates, writes the values back, then either reuses the
 * cached client or builds a new one and tests it by fetching the user's media formats. The cached
 * client is dropped when validation fails, a stored connection value differs, or the format fetch
 * throws, so the next call starts fresh.
 */
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Security;
using QuasaRo.Common.Services;
using QuasaRo.Import.Core.Data;
using QuasaRo.Import.Core.Properties;
using log4net;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;

namespace QuasaRo.Import.Core.Models
{
    public class LoginModel : LoginDataModel
    {
        /// <summary>
        /// Built with the private constructor, so it starts from the persisted settings.
        /// </summary>
        public static LoginModel Instance = new LoginModel();

        /// <summary>
        /// Null means the next GetOrCreateClient call builds a new client.
        /// </summary>
        private Client.Client _client { get; set; }
        public IvVersion IvVersion { get; set; }
        /// <summary>
        /// Holds the original format first, followed by every non-system format the server
        /// returned.
        /// </summary>
        public List<MediaFormatBase> UserFormats { get; set; }

        public ClientConfigurationSection GetConfig()
        {
            var config = new ClientConfigurationSection();

            config.QuasaRoCore.Address = ApiUrl;
            config.Authentication.SdkIdentity.Secret = ClientPassword;
            config.Authentication.SdkIdentity.Key = ClientIdentity;

            return config;
        }

        private LoginModel()
        {
            LoadSettings();
        }

        public LoginModel(LoginDataModel data)
        {
            ApiUrl = data.ApiUrl.TrimEnd('/') + "/";
            ClientIdentity = data.ClientIdentity;
            ClientPassword = data.ClientPassword;
            IgnoreSslErrors = data.IgnoreSslErrors;
            Preset = data.Preset;
            Timeout = data.Timeout;
        }

        public Client.Client GetOrCreateClient()
        {
            // Normalizing first makes a URL typed with or without the slash compare equal in
            // SaveSettings.
            ApiUrl = ApiUrl.TrimEnd('/') + "/";

            // If the settings are not valid, do not create a client
            if (!ValidateSettings())
            {
                return null;
            }

            // Must run before the reuse check, because SaveSettings clears _client when URL,
            // identity, password or timeout differ from the stored values.
            SaveSettings();
                        
            // The client does not need to be recreated
            if (_client != null && !IsDirty)
            {
                return _client;
            }

            // We need at least one updated setting, so the client should be recreated
            if (_client != null)
            {
                _client = null;
            }

            var log = LogManager.GetLogger(typeof(LoginModel));
            log.Info("Establishing a connection to QuasaRo...");

            var config = GetConfig();

            // Timeout is in seconds and the client takes milliseconds: 30 becomes 30000, and the
            // default 1000 becomes 1000000. Values above 2147483 overflow the int product.
            _client = new Client.Client(config)
            {
                Timeout = 1000 * Timeout
            };

            IsDirty = false; // Everything is updated, so no need to recreate the client on subsequent calls

            // ServicePointManager is process-wide, so these protocol choices reach every
            // connection in the process. URLs containing "/apiv2" drop TLS 1.0.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; // QuasaRo supports SSL 3, TLS 1.0, 1.1 and 1.2
            if (ApiUrl.Contains("/apiv2"))
            {
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12; // QuasaRo supports SSL 3, TLS 1.0, 1.1 and 1.2
            }

            // The manager exists only around the format fetch and is disposed in finally, whether
            // the fetch succeeds or throws.
            AllowAllSslCertificatesManager manager = null;
            try
            {
                if (IgnoreSslErrors)
                {
                    manager = new AllowAllSslCertificatesManager();
                }

                // Serves as the connection test: any failure arrives wrapped in
                // ApplicationException and so lands in the catch below.
                RetrieveQuasaRoUserFormats(_client);

                log.Info("...Connection established!");

                return _client;
            }
            catch (ApplicationException e)
            {
                log.Error("Connection problems!", e);

                _client = null; // The client could not be set up, so it is recreated on the next call

                throw e;
            }
            finally
            {
                manager?.Dispose();
            }
        }

        private void RetrieveQuasaRoVersion()
		{
            IvVersion = new IvVersion() { VersionString = "0.0.0.0" };

            if (!ApiUrl.Contains("/apiv2"))
            {
                return;
            }

            try
            {
                using (Stream receiveStream = WebRequest.Create(ApiUrl + "info/version").GetResponse().GetResponseStream())
                {
                    using (StreamReader reader = new StreamReader(receiveStream))
                    {
                        var text = reader.ReadToEnd();
                        IvVersion = JsonConvert.DeserializeObject<IvVersion>(text);
                    }
                }
            }
            catch (Exception e)
            {
                throw new ApplicationException("Could not retrieve version information from QuasaRo!", e);
            }
        }

        /// <summary>
        /// Asks only for non-system formats and bypasses the client cache, so each new connection
        /// sees the current server list.
        /// </summary>
        private void RetrieveQuasaRoUserFormats(Client.Client client)
        {
            try
            {
                var mediaFormatService = client.CreateChannel<IMediaFormatService>();

                                var query = new MediaFormatQuery()
                {
                    Filter = new MediaFormatFilter()
                    {
                        Format = new MediaFormatBase() { SystemFormat = false }
                    },
                    Populate = new MediaFormatPopulationQuery(),
                    IgnoreClientCache = true
                };
                var userFormats = mediaFormatService.Find(query);

                UserFormats = new List<MediaFormatBase>() { mediaFormatService.OriginalFormat };
                UserFormats.AddRange(userFormats);
            }
            catch (Exception e)
            {
                throw new ApplicationException("Could not retrieve User Formats from QuasaRo!", e);
            }
        }

        /// <summary>
        /// Goes through the property setters, so loading marks the instance dirty for every value
        /// that differs from the field default.
        /// </summary>
        private void LoadSettings()
        {
            ApiUrl = Settings.Default.ApiUrl;
            ClientIdentity = Settings.Default.ClientIdentity;
            ClientPassword = Settings.Default.ClientPassword;
            IgnoreSslErrors = Settings.Default.IgnoreSslErrors;
            Timeout = Settings.Default.Timeout;
            Preset = Settings.Default.Preset;
        }

        /// <summary>
        /// Compares each client-relevant value with the stored one before overwriting it, so the
        /// comparison sees the previous state.
        /// </summary>
        private void SaveSettings()
        {
            var clientInvalidatingChange = false;

            clientInvalidatingChange |= Settings.Default.ApiUrl != ApiUrl;
            Settings.Default.ApiUrl = ApiUrl;

            clientInvalidatingChange |= Settings.Default.ClientIdentity != ClientIdentity;
            Settings.Default.ClientIdentity = ClientIdentity;

            clientInvalidatingChange |= Settings.Default.ClientPassword != ClientPassword;
            Settings.Default.ClientPassword = ClientPassword;

            Settings.Default.IgnoreSslErrors = IgnoreSslErrors; // No need to recreate the client when this changes

            clientInvalidatingChange |= Settings.Default.Timeout != Timeout; // Timeout is set on the client object, so a new client needs to be created when it is changed
            Settings.Default.Timeout = Timeout;

            Settings.Default.Preset = Preset; // This is not needed here, as it contains no information for the LoginModel instance. It might however be needed for a custom application.

            if (clientInvalidatingChange)
            {
                _client = null; // Force the client to be recreated
            }

            Settings.Default.Save();
        }

        /// <summary>
        /// URL, identity and password must all be non-empty; Timeout, including zero, is not
        /// checked.
        /// </summary>
        private bool ValidateSettings()
        {
            var error = false;
            error |= string.IsNullOrEmpty(ApiUrl);
            error |= string.IsNullOrEmpty(ClientIdentity);
            error |= string.IsNullOrEmpty(ClientPassword);

            if (error) // If there is an error in the settings, we cannot recreate the client
            {
                _client = null;
            }

            return !error; // If there are no errors return true
        }
    }
}
