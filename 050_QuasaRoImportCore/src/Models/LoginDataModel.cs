/*
 * Holds the connection settings as JSON-mapped properties and records whether any of them changed.
 * Each setter compares the new value with the stored one and only on a difference stores it and
 * sets IsDirty, so assigning the same value again leaves the flag untouched. Strings compare by
 * value, so null and empty count as different.
 */
using Newtonsoft.Json;

namespace QuasaRo.Import.Core.Models
{
    public class LoginDataModel
    {
        private string preset;
        private int timeout;
        private bool ignoreSslErrors;
        private string clientPassword;
        private string clientIdentity;
        private string apiUrl;

        [JsonProperty(PropertyName = "apiUrl")]
        public string ApiUrl
        {
            get => apiUrl;
            set
            {
                if (value != apiUrl)
                {
                    IsDirty = true;
                    apiUrl = value;
                }
            }
        }

        [JsonProperty(PropertyName = "clientIdentity")]
        public string ClientIdentity
        {
            get => clientIdentity;
            set
            {
                if (value != clientIdentity)
                {
                    IsDirty = true;
                    clientIdentity = value;
                }
            }
        }

        [JsonProperty(PropertyName = "clientPassword")]
        public string ClientPassword
        {
            get => clientPassword;
            set
            {
                if (clientPassword != value)
                {
                    IsDirty = true;
                    clientPassword = value;
                }
            }
        }

        /// <summary>
        /// Unlike the other properties, the JSON key here starts with a capital letter.
        /// </summary>
        [JsonProperty(PropertyName = "IgnoreSslErrors")]
        public bool IgnoreSslErrors
        {
            get => ignoreSslErrors;
            set
            {
                if (value != ignoreSslErrors)
                {
                    IsDirty = true;
                    ignoreSslErrors = value;
                }
            }
        }

        /// <summary>
        /// Stored as given; LoginModel treats it as seconds and multiplies by 1000 when building
        /// the client.
        /// </summary>
        [JsonProperty(PropertyName = "timeout")]
        public int Timeout
        {
            get => timeout;
            set
            {
                if (value != timeout)
                {
                    IsDirty = true;
                    timeout = value;
                }
            }
        }

        [JsonProperty(PropertyName = "preset")]
        public string Preset
        {
            get => preset;
            set
            {
                if (value != preset)
                {
                    IsDirty = true;
                    preset = value;
                }
            }
        }

        /// <summary>
        /// Set by any property change and never cleared in this class; LoginModel reads and resets
        /// it to decide when its client must be rebuilt.
        /// </summary>
        protected bool IsDirty { get; set; }
    }
}
