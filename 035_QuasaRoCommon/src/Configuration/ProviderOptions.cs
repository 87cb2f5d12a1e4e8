using System;

namespace QuasaRo.Common.Configuration
{
    /// <summary>
    /// One provider entry. Name is the key that DefaultProvider refers to.
    /// </summary>
    [Serializable]
    public class ProviderOptions
    {
        /// <summary>
        /// Name of the provider.
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// Type of the provider.
        /// </summary>
        public string Type { get; set; }
    }
}
