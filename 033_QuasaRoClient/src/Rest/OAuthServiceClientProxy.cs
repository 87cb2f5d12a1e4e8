namespace QuasaRo.Client.Rest
{
	using Authentication;
	using Common.Services;
	using QuasaRo.Common.Data;

	using Configuration;

	using Newtonsoft.Json;

	/// <summary>
	/// Provides proxy methods for calling the OAuthService.
	/// </summary>
	/// <remarks>
	/// Most used methods are wrapped around a Post-method, that both takes care of the repetitive work and presents 
	/// an apparent type safe interface.
	/// 
	/// Services with more specific operations requirements (like compound parameters) are wrapped by an 
	/// overriding method with type-safe parameters. These are then added to an object with untyped parameters to be sent 
	/// to the Post-method.
	/// </remarks>
	internal class OAuthServiceClientProxy : ServiceClientProxyBase, IOAuthService
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="OAuthServiceClientProxy"/> class. 
		/// </summary>
		public OAuthServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
		{
		}

		/// <summary>
		/// Forwards the token to the service operation named "registerauthorizationtoken" and
		/// returns the server's string answer unchanged.
		/// </summary>
		public string RegisterAuthorizationToken(OAuthAuthorizationToken authToken)
		{
			return this.Post<string>("registerauthorizationtoken", authToken);
		}

		public bool HasUserAllowedClientAccess(string username, string clientId)
		{
			// The two values are packed into an anonymous object, so the property names username
			// and clientId are what the server receives as parameter names.
			return this.Post<bool>("hasuserallowedclientaccess", new { username, clientId });
		}
	}
}
