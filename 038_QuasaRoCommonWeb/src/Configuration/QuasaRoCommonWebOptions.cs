using System;
using QuasaRo.Common.Configuration;

namespace QuasaRo.Common.Web.Configuration
{
    public class QuasaRoCommonWebOptions
    {
        /// <summary>
        /// Copies property values from the bound section onto this instance. Whether a null source
        /// is accepted is up to ConfigurationProviderUtil.
        /// </summary>
        public void ReadFrom(QuasaRoCommonWebOptions? configOptions)
        {
            ConfigurationProviderUtil.CopyPropertyValues(configOptions, this);
        }

        /// <summary>
        /// Defines the rolesCache timeout
        /// </summary>
        public TimeSpan RolesCacheTimeout { get; set; } = new TimeSpan(0, 2, 0);

        /// <summary>
        /// The configuration section name used to load the options from.
        /// Defaults to <code>QuasaRo:Common:Web</code>
        /// </summary>
        public static string ConfigurationSectionName = "QuasaRo:Common:Web";
    }
}
