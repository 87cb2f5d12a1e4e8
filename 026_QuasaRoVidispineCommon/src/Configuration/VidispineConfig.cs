/*
 * Holds the settings used to talk to the Vidispine service and round-trips them as JSON through
 * Parse and ToJson. Locale, MaxContentLength and PosterScriptTag fall back to built-in defaults
 * when unset, and Culture is built lazily from Locale and then cached.
 */
using System.Globalization;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Vidispine.Common.Configuration
{
    public class VidispineConfig
    {
        private string _locale;
        private CultureInfo _culture;
        private int _maxContentLength = -1;
        private string _posterScriptTag;
        public string Locale
        {
            get { return _locale ?? "en-us"; }
            // Clearing the cached culture makes the next Culture read rebuild it from the new
            // locale.
            set { _locale = value; _culture = null; }
        }

        public string Username { get; set; }
        public string Password { get; set; }
        public string BaseUrl { get; set; }
        public string StorageId { get; set; }
        public string ImportTag { get; set; }
        public CultureInfo Culture { get { return _culture ?? (_culture = CultureInfo.CreateSpecificCulture(Locale)); } }
        /// <summary>
        /// -1 marks the value as unset, and any negative value, stored or assigned, reads back as
        /// 1048576 (1024 × 1024).
        /// </summary>
        public int MaxContentLength { get { if (_maxContentLength < 0) { _maxContentLength = 1048576; } return _maxContentLength; } set { _maxContentLength = value; } }
        public string PosterScriptTag { get { return _posterScriptTag ?? "quasaro_mp4"; } set { _posterScriptTag = value; } }
        public string TranscoderResourceId { get; set; }

        public static VidispineConfig Parse(string settings)
        {
            // Null or empty input yields null rather than an empty config.
            if (string.IsNullOrEmpty(settings)) return null;

            return JsonConverter.Default.Deserialize<VidispineConfig>(settings);
        }

        public string ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }
    }
}
