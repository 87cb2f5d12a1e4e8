/*
 * Exposes the enabled attribute of the micro cache element, which defaults to true. Once the
 * configuration system marks the element read-only, the setter stores the value in a private field
 * instead of writing to the element, which would reject the write. The getter then returns that
 * stored value.
 */
using System.Configuration;
using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// MicroCache configuration element.
    /// </summary>
    public class MicroCacheConfigurationElement : ConfigurationElement
    {
        private const string EnabledName = "enabled";
        private bool? _enabled;

        /// <summary>
        /// Returns true if micro cache should be enabled.
        /// </summary>
        [ConfigurationProperty(EnabledName, DefaultValue = true)]
        public bool Enabled
        {
            get
            {
                if (IsReadOnly() && _enabled is bool)
                {
                    return _enabled.Value;
                }
                return (bool)this[EnabledName];
            }
            set
            {
                if (IsReadOnly())
                {
                    _enabled = value;
                    return;
                }
                this[EnabledName] = value;
            }
        }
    }
}
