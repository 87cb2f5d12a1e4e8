/*
 * Holds per-instance settings that round-trip through camel-case JSON via Parse and ToJson.
 * GetCultureInfo resolves a culture from CultureName when asked. If the name is blank or rejected,
 * it falls back to the current thread's culture.
 */
using System;
using System.Globalization;
using System.Runtime.Serialization;
using System.Threading;
using QuasaRo.Common.Serialization;
using JetBrains.Annotations;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Configuration
{
    public class InstanceSettings
    {
        private static readonly QuasaRo.Core.Common.Logging.ILog Log = QuasaRo.Core.Common.Logging.LogManager.GetLogger(typeof(InstanceSettingsExtensions));

        public string TimeZoneString { get; set; }

        private string _cultureName;
        /// <summary>
        /// the culture name used to parse culture dependent values
        /// </summary>
        public string CultureName
        {
            get => _cultureName;
            set
            {
                // Clearing _cultureInfo drops any culture GetCultureInfo stored earlier, so the
                // next call looks at the new name.
                _cultureName = value;
                _cultureInfo = null;
            }
        }

        /// <summary>
        /// IgnoreDataMember tells serializers that honour the attribute to leave this cached
        /// culture out of the JSON.
        /// </summary>
        [CanBeNull]
        [IgnoreDataMember]
        private CultureInfo _cultureInfo;
        
        /// <summary>
        /// public frontend
        /// </summary>
        public string PublicSiteUrl { get; set; }

        public static InstanceSettings Parse(string json)
        {
            // Blank or whitespace-only input gives an instance with every property null, and no
            // deserialization is attempted.
            return string.IsNullOrWhiteSpace(json) ? new InstanceSettings() : JsonConverter.CamelCase.Deserialize<InstanceSettings>(json);
        }

        public string ToJson()
        {
            return JsonConverter.CamelCase.Serialize(this);
        }

        public CultureInfo GetCultureInfo()
        {
            if (_cultureInfo != null)
                return _cultureInfo;

            try
            {
                // A name the CultureInfo constructor rejects goes to the catch and is logged;
                // blank names and rejected names both fall back to the current thread's culture,
                // which is stored in _cultureInfo for later calls.
                if (!string.IsNullOrWhiteSpace(CultureName))
                    return new CultureInfo(CultureName);
            }
            catch (Exception ex)
            {
                Log.Warn("Failed to parse CultureName " + CultureName + ". Fallback to CurrentCulture", ex);
            }

            _cultureInfo = Thread.CurrentThread.CurrentCulture;
            return _cultureInfo;
        }
    }
}
