using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Extensions
{
    public class QuasaRoCommonConfigUtil
    {
        private static QuasaRoCommonOptions _options;

        public static QuasaRoCommonOptions Options
        {
            // Falls back to the configuration section and then to built-in defaults when nothing
            // was set. The hosted service replaces the value with the injected options; null
            // makes the next get read the configuration again.
            get => _options ?? (_options = CommonConfigurationSection.Instance.ToOptions() ?? new QuasaRoCommonOptions());
            set => _options = value;
        }
    }
}
