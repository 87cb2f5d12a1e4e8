/*
 * Points a service proxy at the API root joined with its service name.
 */
using System;
using System.Linq;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Common.Services;

namespace QuasaRo.Client.Rest
{
	internal class ServiceClientProxyBase : ClientProxyBase
	{
		protected ServiceClientProxyBase(QuasaRoClientOptions options, IAuthTokenUtil authUtil)
			: base(authUtil, options.ApiVersion)
		{
			// Single throws unless exactly one IService-derived interface exists. Its name loses
			// its first letter and is lowercased, so IMediaService yields mediaservice.
			var serviceName = GetType().GetInterfaces().Single(i => typeof(IService) != i && typeof(IService).IsAssignableFrom(i)).Name.Substring(1).ToLower();
			BaseUri = UriUtil.GetServiceUri(
				options.GetApiUri().ToString(),
				serviceName);
		}
	}
}
