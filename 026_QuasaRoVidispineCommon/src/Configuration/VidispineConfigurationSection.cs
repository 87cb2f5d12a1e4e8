/*
 * Reads the same Vidispine settings from the "vidispine" section of the application configuration,
 * keeping each value as a string in the base class's AppSettings under a fixed key. Getters supply
 * the same defaults as VidispineConfig for locale, maximum content length and poster script tag.
 * The culture and the parsed length are cached in fields. ToVidispineConfig snapshots the resolved
 * values into a VidispineConfig object.
 */
using System.Configuration;
using System.Globalization;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Vidispine.Common.Configuration
{
    public class VidispineConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        private const string ConfigurationSectionName = "vidispine";
        private const string UsernameKey = "username";
        private const string PasswordKey = "password";
        private const string BaseUriKey = "baseUri";
        private const string StorageIdKey = "storageId";
        private const string ImportTagKey = "importTag";
        private const string LocaleKey = "locale";
        private const string MaxContentLengthKey = "maxContentLength";
        private const string PosterScriptTagKey = "posterScriptTag";
        private const string TranscoderResourceIdKey = "transcoderResourceId";

        private CultureInfo _culture;
        private int _maxContentLength = -1;
        /// <summary>
        /// The as cast yields null when the section is absent or has another type, so callers must
        /// check the result.
        /// </summary>
        public static VidispineConfigurationSection Instance { get { return ConfigurationManager.GetSection(ConfigurationSectionName) as VidispineConfigurationSection; } }
        /// <summary>
        /// The setter drops the cached culture so that Culture follows the new locale.
        /// </summary>
        public string Locale { get { return AppSettings[LocaleKey] ?? "en-us"; } set { _culture = null; AppSettings[LocaleKey] = value; } }
        public string Username { get { return AppSettings[UsernameKey]; } set { AppSettings[UsernameKey] = value; } }
        public string Password { get { return AppSettings[PasswordKey]; } set { AppSettings[PasswordKey] = value; } }
        public string BaseUri { get { return AppSettings[BaseUriKey]; } set { AppSettings[BaseUriKey] = value; } }
        public string StorageId { get { return AppSettings[StorageIdKey]; } set { AppSettings[StorageIdKey] = value; } }
        public string ImportTag { get { return AppSettings[ImportTagKey]; } set { AppSettings[ImportTagKey] = value; } }
        public CultureInfo Culture { get { return _culture ?? (_culture = CultureInfo.CreateSpecificCulture(Locale)); } }

        public int MaxContentLength
        {
            get
            {
                // Only a negative cache re-reads the setting. A missing or non-integer value falls
                // back to 1048576, while a stored negative such as "-5" is returned and parsed
                // again on every read.
                if (_maxContentLength < 0)
                {
                    var setting = AppSettings[MaxContentLengthKey];
                    if (setting == null || !int.TryParse(setting, out _maxContentLength))
                        _maxContentLength = 1048576;
                }

                return _maxContentLength;
            }
            // Writes both the stored string and the cache, so later reads skip parsing.
            set { AppSettings[MaxContentLengthKey] = value.ToString(); _maxContentLength = value; }
        }
        public string PosterScriptTag { get { return AppSettings[PosterScriptTagKey] ?? "quasaro_mp4"; } set { AppSettings[PosterScriptTagKey] = value; } }
        public string TranscoderResourceId { get { return AppSettings[TranscoderResourceIdKey]; } set { AppSettings[TranscoderResourceIdKey] = value; } }

        public VidispineConfigurationSection() : base(ConfigurationSectionName)
        { }

        public VidispineConfig ToVidispineConfig()
        {
            // Values are copied through the getters, so the result carries the defaults, not
            // nulls, for Locale, PosterScriptTag and MaxContentLength. Culture is not copied, and
            // the target rebuilds it.
            return new VidispineConfig
                   {
                       BaseUrl = BaseUri,
                       TranscoderResourceId = TranscoderResourceId,
                       Username = Username,
                       StorageId = StorageId,
                       Password = Password,
                       ImportTag = ImportTag,
                       Locale = Locale,
                       MaxContentLength = MaxContentLength,
                       PosterScriptTag = PosterScriptTag
                   };
        }
    }
}
