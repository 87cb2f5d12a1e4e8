namespace QuasaRo.Client
{
	using QuasaRo.Common.Services;
	using System.Linq;
	using Configuration;
	using System;
	using Microsoft.Extensions.Caching.Memory;
	using Microsoft.Extensions.Logging.Abstractions;
	using QuasaRo.Common.Data.Caching;

	/// <summary>
	/// Global factory class for obtaining <see cref="Client"/> client instances.
	/// </summary>
	public class ClientFactory : IServiceFactory
	{
		private static IClientFactory _instance;
		private static string _sdkPublishIdentifier;

		/// <summary>
		/// Gets and sets the current global <see cref="IClientFactory"/> instance.
		/// </summary>
		public static IClientFactory Instance
		{
			get
			{
				// The first read with nothing assigned creates a RestApiClientFactory. Assigning
				// null makes the next read create a new default.
				return _instance ?? (_instance = new RestApiClientFactory(ClientConfigurationSection.Instance.ToOptions(), new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions())), null, NullLogger<RestApiClientFactory>.Instance, null));
			}
			set
			{
				_instance = value;
			}
		}

		/// <summary>
		/// Sets and gets the SDK identity publish identifier.
		/// This value will not apply if the SDK is running in a user 
		/// (pwd) authenticated environment (e.g. accessing <see cref="Client.UserProvider"/>).
		/// </summary>
		public static string SdkPublishIdentifier
		{
			get
			{
				// The generator takes precedence over both the explicitly set value and
				// configuration, so while it is non-null, assignments to this property have no
				// visible effect.
				if (SdkPublishIdentifierGenerator != null)
				{
					return SdkPublishIdentifierGenerator();
				}

				// A null or empty value falls through to the configured SDK identity's publishing
				// identifier.
				if (!string.IsNullOrEmpty(_sdkPublishIdentifier))
				{
					return _sdkPublishIdentifier;
				}

				return ClientConfigurationSection.Instance.Authentication
					.SdkIdentity.PublishingIdentifier;
			}
			// Assigning null or empty restores the configuration value, unless a generator is set.
			set
			{
				_sdkPublishIdentifier = value;
			}
		}

		/// <summary>
		/// Gets and sets a common identity SDK publish generator.
		/// </summary>
		public static Func<string> SdkPublishIdentifierGenerator { get; set; }

		/// <summary>
		/// Gets the current user's <see cref="Client"/>.
		/// </summary>
		/// <returns></returns>
		public static Client GetCurrentUserClient()
		{
			return Instance.GetCurrentUserClient();
		}

		/// <summary>
		/// Gets the SDK `<see cref="Client"/>.
		/// </summary>
		/// <returns></returns>
		public static Client GetSdkClient()
		{
			return Instance.GetSdkClient();
		}

		/// <summary>
		/// Gets the current user service <see cref="IService"/> instance.
		/// </summary>
		/// <typeparam name="T">
		/// Type of <see cref="IService"/>.
		/// </typeparam>
		/// <returns>
		/// <see cref="IService"/> instance, where `T` is the type instance.
		/// </returns>
		public T GetService<T>()
			where T : IService
		{
			return GetCurrentUserClient().CreateChannel<T>();
		}

		public object GetService(Type serviceType)
		{
			return
				(from m in GetType().GetMethods()
					where m.Name == nameof(GetService) && m.IsGenericMethod
					select m).First().MakeGenericMethod(serviceType).Invoke(this, null);
		}
	}
}
