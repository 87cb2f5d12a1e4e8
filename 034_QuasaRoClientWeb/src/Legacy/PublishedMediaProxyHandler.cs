/*
 * Serves the "publishedmedia" path by default through the MediaProxyHandler pipeline, with
 * anonymous access allowed and no authorization added unless the request carries its own
 * ivauthorization header.
 */
using System.Web;
using System.Web.Caching;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using QuasaRo.Client;
using QuasaRo.Common;
using QuasaRo.Common.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Security;

using QuasaRo.Common.Services;
using QuasaRo.Common.Web;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Web.Legacy
{
    public class PublishedMediaProxyHandler : MediaProxyHandler
    {
        public PublishedMediaProxyHandler(QuasaRoClientOptions options, IClientFactory clientFactory, string path = "publishedmedia")
            : base(options, clientFactory, path)
        {
            DenyAnonymous = false;
        }
    }
}
