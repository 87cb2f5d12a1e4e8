using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// Both collections start initialized, so callers can add to them without null checks.
    /// </summary>
    [Serializable]
    public class ObjectCacheOptions
    {
        /// <summary>
        /// Name of the default object cache provider.
        /// </summary>
        public string DefaultProvider { get; set; }

        /// <summary>
        /// The configured object cache providers.
        /// </summary>
        public IList<ProviderOptions> Providers { get; set; } = new List<ProviderOptions>();

        /// <summary>
        /// MicroCache options.
        /// </summary>
        public MicroCacheOptions MicroCache { get; set; } = new MicroCacheOptions();
    }
}
