/*
 * A proxy bound to no single service, whose base address is the configured API root.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Rest
{
	internal class DynamicClientProxy : ClientProxyBase
	{
		public DynamicClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil)
			: base(authUtil, options.ApiVersion)
		{
			BaseUri = options.GetApiUri();
		}
	}
}
