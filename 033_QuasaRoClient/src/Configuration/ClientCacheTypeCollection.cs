/*
 * Configuration collection of per-type cache entries, keyed by each element's Type, with an
 * optional enabled attribute. Get returns the policy for a cache type: a new policy built from the
 * configured element if one exists, otherwise a static built-in default. Enabled falls back to
 * whether any entries exist when the attribute is missing or unparsable.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
	[ConfigurationCollection(typeof(ClientCacheTypeElement))]
	[Obsolete("Use QuasaRoClientOptions and it's ClientCache property instead")]
	public class ClientCacheTypeCollection : ConfigurationElementCollection
	{
		internal const string EnabledName = "enabled";

		private static readonly ClientCachePolicy DefaultCachePolicy;
		private static readonly Dictionary<ClientCacheTypes, ClientCachePolicy> DefaultCachePolicies;


		static ClientCacheTypeCollection()
		{
			// Built-in defaults: Media is 1440 minutes (24 hours) absolute, and every other type
			// is 60 minutes absolute.
			DefaultCachePolicy = new ClientCachePolicy(60, ClientCacheExpirations.Absolute);
			DefaultCachePolicies = new Dictionary<ClientCacheTypes, ClientCachePolicy>();
			DefaultCachePolicies.Add(ClientCacheTypes.Media, new ClientCachePolicy(60 * 24, ClientCacheExpirations.Absolute));
		}

		public ClientCacheTypeCollection() : base(StringComparer.OrdinalIgnoreCase)
		{
		}

		[ConfigurationProperty(EnabledName, DefaultValue = null)]
		private string EnabledStringValue
		{
			get { return this[EnabledName] as string; }
			set { this[EnabledName] = value; }
		}

		/// <summary>
		/// True when the attribute text is present but Enabled is false. For example, "false" gives
		/// true. So does "abc" with zero entries, because TryParse fails and Count is 0.
		/// </summary>
		internal bool IsExplicitlyDisabled => !Enabled && !String.IsNullOrEmpty(EnabledStringValue);

		public bool Enabled
		{
			get
			{
				bool val;
				if (Boolean.TryParse(EnabledStringValue, out val))
				{
					return val;
				}
				// With no parseable enabled value, caching counts as on exactly when at least one
				// entry is configured.
				return Count > 0;
			}
			// Stored as "True" or "False", which Boolean.TryParse reads back in the getter.
			set { EnabledStringValue = value.ToString(); }
		}

		protected override ConfigurationElement CreateNewElement()
		{
			return new ClientCacheTypeElement();
		}

		protected override object GetElementKey(ConfigurationElement element)
		{
			if (element == null)
			{
				throw new ArgumentNullException(nameof(element));
			}

			var elem = element as ClientCacheTypeElement;
			if (!(element is ClientCacheTypeElement))
			{
				throw new ConfigurationErrorsException(String.Format("Collection can only contain {0} items. Found a {1}", typeof(ClientCacheTypeElement).FullName, element.GetType().FullName));
			}

			// The enum Type value is the element key, so lookups in Get use the ClientCacheTypes
			// value directly.
			return elem.Type;
		}

		public void Add(ClientCacheTypeElement clientCacheTypeElement)
		{
			if (clientCacheTypeElement == null)
			{
				throw new ArgumentNullException(nameof(clientCacheTypeElement));
			}
			BaseAdd(clientCacheTypeElement);
		}

		[Obsolete("Use ClientCacheOptions.GetPolicy instead")]
		public ClientCachePolicy Get(ClientCacheTypes type)
		{
			var elem = BaseGet(type) as ClientCacheTypeElement;
			if (elem != null)
			{
				// A configured entry takes precedence over the built-in defaults.
				return new ClientCachePolicy(elem.Duration, elem.Expiration);
			}

			// For example, Media with no entry returns the 1440-minute policy, and Search with no
			// entry returns the 60-minute one. Both are the shared static instances, not copies.
			if (!DefaultCachePolicies.ContainsKey(type))
			{
				return DefaultCachePolicy;
			}
			return DefaultCachePolicies[type];
		}
	}
}
