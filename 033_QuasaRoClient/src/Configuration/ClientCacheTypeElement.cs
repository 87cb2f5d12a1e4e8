/*
 * One cache entry in configuration: the cache type (the required key), a required duration, and an
 * expiration kind that defaults to Sliding.
 */
using System;
using System.Configuration;

namespace QuasaRo.Client.Configuration
{
	public class ClientCacheTypeElement : ConfigurationElement
	{
		internal const string TypeName = "type";
		internal const string ExpirationName = "expiration";
		internal const string DurationName = "duration";

		[ConfigurationProperty(TypeName, IsRequired = true, Options = ConfigurationPropertyOptions.IsKey)]
		public ClientCacheTypes Type
		{
			get { return (ClientCacheTypes)this[TypeName]; }
			set { this[TypeName] = value; }
		}

		[ConfigurationProperty(DurationName, IsRequired = true)]
		public int Duration
		{
			get { return (int)this[DurationName]; }
			set { this[DurationName] = value; }
		}

		/// <summary>
		/// An entry that omits expiration is Sliding, whereas the collection's built-in defaults
		/// are Absolute.
		/// </summary>
		[ConfigurationProperty(ExpirationName, IsRequired = false, DefaultValue = ClientCacheExpirations.Sliding)]
		public ClientCacheExpirations Expiration
		{
			get { return (ClientCacheExpirations)this[ExpirationName]; }
			set { this[ExpirationName] = value; }
		}
	}
}
