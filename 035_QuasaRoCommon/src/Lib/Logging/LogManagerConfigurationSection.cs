using System.Configuration;
using QuasaRo.Common.Lib.Configuration;

namespace QuasaRo.Common.Lib.Logging
{
    /// <summary>
    /// The &lt;quasaro.logging debugVerbose="true"&gt; section; its appSettings hold the settings
    /// of the log managers (fileLogPath, fileLogLevel).
    /// </summary>
    public class LogManagerConfigurationSection : ConfigurationSectionWithAppSettingsBase
    {
        private static LogManagerConfigurationSection _instance;

        public LogManagerConfigurationSection() : base("quasaro.logging") { }

        /// <summary>
        /// Read on first use; an empty section when the configuration has none.
        /// </summary>
        public static LogManagerConfigurationSection Instance
        {
            get { return _instance ?? (_instance = ReadFromConfiguration<LogManagerConfigurationSection>()); }
            set { _instance = value; }
        }

        /// <summary>
        /// Turns on verbose output.
        /// </summary>
        [ConfigurationProperty("debugVerbose", DefaultValue = false)]
        public bool DebugVerbose
        {
            get { return (bool)this["debugVerbose"]; }
            set { this["debugVerbose"] = value; }
        }
    }
}
