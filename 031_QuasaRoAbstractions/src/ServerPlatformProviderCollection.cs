using System;
using System.Configuration.Provider;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Holds only ServerPlatformProvider instances. Add rejects other types, and the indexer
    /// returns null for unknown names.
    /// </summary>
    public class ServerPlatformProviderCollection : ProviderCollection
    {
        /// <summary>
        ///     Returns a ServerPlatformProvider object retrieved by name from the collection.
        /// </summary>
        /// <param name="name">The name of the ServerPlatformProvider object to retrieve.</param>
        /// <returns>
        ///     The ServerPlatformProvider object with the specified name, or null if the object is not found in the collection.
        /// </returns>
        public new ServerPlatformProvider this[string name]
        {
            get
            {
                return base[name] as ServerPlatformProvider;
            }
        }

        public override void Add(ProviderBase provider)
        {
            if (provider == null)
                throw new ArgumentNullException("provider");

            // Without this check, the "as" cast in the indexer would turn a wrong-typed provider
            // into null and hide the configuration error.
            if (!(provider is ServerPlatformProvider))
                throw new ArgumentException("Invalid provider type", "provider");

            base.Add(provider);
        }
    }
}
