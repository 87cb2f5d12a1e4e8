/*
 * Serves the "media" path through the MediaProxyHandler pipeline but admits anonymous callers.
 * With DenyAnonymous cleared, GetAuthorizationValue returns null, so only a caller's own
 * ivauthorization header adds authorization.
 */
using Microsoft.Extensions.Logging;
using System.Web;
using QuasaRo.Client.Rest;
using QuasaRo.Common;
using QuasaRo.Common.Configuration;
using QuasaRo.Client;

using QuasaRo.Common.Web;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Web.Legacy
{
    public class AnonymousMediaProxyHandler : MediaProxyHandler
    {
        public AnonymousMediaProxyHandler(QuasaRoClientOptions options, IClientFactory clientFactory)
            : base(options, clientFactory, "media")
        {
            DenyAnonymous = false;
        }
    }
}
