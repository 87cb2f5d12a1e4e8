using System.Configuration;

namespace QuasaRo.Common.Lib.Configuration
{
    /// <summary>
    /// A configuration section with its own &lt;appSettings&gt; element of key/value pairs:
    /// &lt;section&gt;&lt;appSettings&gt;&lt;add key="" value=""/&gt;&lt;/appSettings&gt;&lt;/section&gt;.
    /// </summary>
    public abstract class ConfigurationSectionWithAppSettingsBase : ConfigurationSection
    {
        private const string AppSettingsElementName = "appSettings";

        private AppSettingsAccessor _appSettings;

        protected ConfigurationSectionWithAppSettingsBase(string sectionName)
        {
            SectionName = sectionName;
        }

        /// <summary>
        /// The name of the section in the configuration file.
        /// </summary>
        public string SectionName { get; }

        [ConfigurationProperty(AppSettingsElementName, IsDefaultCollection = false)]
        public KeyValueConfigurationCollection AppSettingsCollection => (KeyValueConfigurationCollection)base[AppSettingsElementName];

        /// <summary>
        /// The values of the section's appSettings by key; a missing key reads as null. Setting a
        /// value replaces it in the section.
        /// </summary>
        public AppSettingsAccessor AppSettings => _appSettings ??= new AppSettingsAccessor(this);

        /// <summary>
        /// The section as the application's configuration holds it, or a new empty section of
        /// type T when the configuration has none.
        /// </summary>
        public static T ReadFromConfiguration<T>() where T : ConfigurationSectionWithAppSettingsBase, new()
        {
            var section = new T();
            return ConfigurationManager.GetSection(section.SectionName) as T ?? section;
        }

        /// <summary>
        /// Sets the value of key, adding the key when missing; a null value removes it.
        /// </summary>
        protected void ReplaceApplicationSettingValue(string key, string value)
        {
            AppSettingsCollection.Remove(key);
            if (value != null)
                AppSettingsCollection.Add(key, value);
        }

        public bool GetAppSettingAsBool(string key, bool defaultValue = false)
        {
            return AppSettings[key].ConvertToBool(defaultValue);
        }

        protected int GetAppSettingAsInt(string key, int defaultValue = 0)
        {
            return AppSettings[key].ConvertToInt(defaultValue);
        }

        /// <summary>
        /// Sections are changed in code (settings pages, tests) after they were read.
        /// </summary>
        public override bool IsReadOnly()
        {
            return false;
        }

        public class AppSettingsAccessor
        {
            private readonly ConfigurationSectionWithAppSettingsBase _section;

            internal AppSettingsAccessor(ConfigurationSectionWithAppSettingsBase section)
            {
                _section = section;
            }

            public string this[string key]
            {
                get => _section.AppSettingsCollection[key]?.Value;
                set => _section.ReplaceApplicationSettingValue(key, value);
            }
        }
    }
}
