/*
 * Holds client cache settings: a disabled flag and per-type policies, with built-in defaults for
 * any type that has no configured policy. GetPolicy looks in the options' own dictionary first,
 * then in the built-in per-type defaults, then falls back to one general default.
 */
using System.Collections.Generic;

namespace QuasaRo.Client.Configuration
{
    public class ClientCacheOptions
    {
        /// <summary>
        /// General fallback for any type without a built-in entry, such as MediaItem.
        /// </summary>
        private static readonly ClientCachePolicy DefaultCachePolicy = new ClientCachePolicy(60, ClientCacheExpirations.Absolute);

        /// <summary>
        /// Media defaults to 60 * 24, i.e. 1440, in the same unit as the general default of 60.
        /// </summary>
        private static readonly Dictionary<ClientCacheTypes, ClientCachePolicy> DefaultCachePolicies = new Dictionary<ClientCacheTypes, ClientCachePolicy>
        {
            {ClientCacheTypes.Media, new ClientCachePolicy(60 * 24, ClientCacheExpirations.Absolute)},
        };
        
        public bool Disabled { get; set; }

        public Dictionary<ClientCacheTypes, ClientCachePolicy> Policies { get; set; } = new Dictionary<ClientCacheTypes, ClientCachePolicy>();

        public static ClientCachePolicy GetDefaultPolicy(ClientCacheTypes type)
        {
            if (!DefaultCachePolicies.ContainsKey(type))
            {
                return DefaultCachePolicy;
            }

            return DefaultCachePolicies[type];
        }
    }
    
    public static class ClientCacheExtensions
    {
        public static ClientCachePolicy GetPolicy(this ClientCacheOptions clientCacheOptions, ClientCacheTypes type)
        {
            if (clientCacheOptions == null)
            {
                return ClientCacheOptions.GetDefaultPolicy(type);
            }

            // A configured policy always beats the built-in one. A null options object goes
            // straight to the defaults.
            return clientCacheOptions.Policies.ContainsKey(type) ? clientCacheOptions.Policies[type] : ClientCacheOptions.GetDefaultPolicy(type);
        }
    }
}
