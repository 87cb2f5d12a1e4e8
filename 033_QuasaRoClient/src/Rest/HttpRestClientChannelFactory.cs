/*
 * Builds REST client proxies from one set of client options and one authentication helper.
 * CreateChannel maps a requested service interface to its concrete proxy by exact type comparison,
 * then assigns the factory's current Timeout and Cookies to it. CreateRestChannel instead returns
 * an HTTP invoker linked to a service-neutral proxy. Because these values are assigned at
 * creation, replacing Timeout or Cookies on the factory later does not change channels already
 * created.
 */
using System;
using System.Collections.Generic;
using Microsoft.Extensions.Options;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
	/// <summary>
	/// A rest client factory
	/// </summary>
	public class HttpRestClientChannelFactory : IClientChannelFactory
	{
		/// <summary>
		/// Shared by every proxy this factory creates, and never null after construction.
		/// </summary>
		private readonly QuasaRoClientOptions _options;

		/// <summary>
		/// Set this to override the timeout for service call.
		/// </summary>
		public int? Timeout { get; set; }

		/// <summary>
		/// Request authentication cookies
		/// </summary>
		public IDictionary<string, string> Cookies { get; set; }


		/// <summary>
		/// Authentication util
		/// </summary>
		public IAuthTokenUtil AuthUtil { get; }

		/// <summary>
		/// New instance
		/// </summary>
		public HttpRestClientChannelFactory(IOptions<QuasaRoClientOptions> options, IAuthTokenUtil authUtil = null)
			: this(options?.Value, authUtil)
		{
		}

		/// <summary>
		/// New instance
		/// </summary>
		public HttpRestClientChannelFactory(QuasaRoClientOptions options, IAuthTokenUtil authUtil = null)
		{
			// The IOptions constructor forwards options?.Value, so a null options wrapper also
			// ends here as ArgumentNullException.
			_options = options ?? throw new ArgumentNullException(nameof(options));
			// Without a supplied helper, one is built from the same options, so every channel from
			// this factory shares that one helper instance.
			if (authUtil == null)
				authUtil = new IvOAuthTokenUtil(_options);
			AuthUtil = authUtil;
		}

		/// <summary>
		/// Creates a channel
		/// </summary>
		public T CreateChannel<T>()
		{
			ServiceClientProxyBase p;
			// Only an exact type match is accepted, so an interface derived from one of these, or
			// a proxy class type, falls through to NotImplementedException.
			if (typeof(T) == typeof(ICategoryService))
				p = new CategoryServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IClientIdentityService))
				p = new ClientIdentityServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IGlobalRoleIdentityService))
				p = new GlobalRoleIdentityServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(ILanguageService))
				p = new LanguageServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaContentService))
				p = new MediaContentServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaConversionService))
				p = new MediaConversionServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaFormatService))
				p = new MediaFormatServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaService))
				p = new MediaServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaStorageService))
				p = new MediaStorageServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMetadataDefinitionService))
				p = new MetadataDefinitionServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IUploadService))
				p = new UploadServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IVaultService))
				p = new VaultServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaShareService))
				p = new MediaShareServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaAnalyserService))
				p = new MediaAnalyserServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IScheduledJobService))
				p = new ScheduledJobServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IMediaVersionService))
				p = new MediaVersionServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(ICollectionService))
				p = new CollectionServiceClientProxy(_options, AuthUtil);
			else if (typeof(T) == typeof(IAgreementService))
				p = new AgreementServiceClientProxy(_options, AuthUtil);
			else
				throw new NotImplementedException("A client proxy is not implemented for the type " + typeof(T).FullName);

			p.Timeout = Timeout;
			p.Cookies = Cookies;
			// The double cast through object compiles for an unconstrained T, and it succeeds only
			// when the created proxy implements T, as MediaServiceClientProxy does for
			// IMediaService.
			return (T)(object)p;
		}


		/// <summary>
		/// Creates rest channel (client proxy invoker)
		/// </summary>
		public IRestClientProxyInvoker CreateRestChannel()
		{
			// The proxy's own constructor already links an invoker to it, so the invoker returned
			// below is a second one.
			var clientProxy = new DynamicClientProxy(
				_options,
				AuthUtil)
			{
				Timeout = Timeout,
				Cookies = Cookies
			};
			var invoker = new ClientProxyHttpInvoker();
			// Linking happens on the invoker side only, so the proxy keeps the invoker from its
			// constructor.
			invoker.ServiceClientProxy = clientProxy;
			return invoker;
		}
	}
}
