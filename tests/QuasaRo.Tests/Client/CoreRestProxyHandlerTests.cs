using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Web.Rest;
using QuasaRo.Common.Data.Caching;
using QuasaRo.UI.Mvc.Core;
using Xunit;

namespace QuasaRo.Tests.Client
{
    public class CoreRestProxyHandlerTests
    {
        private sealed class Request : HttpRequestBase
        {
            public string Method, Body;
            public Uri RequestUrl;
            public override string HttpMethod => Method;
            public override Uri Url => RequestUrl;
            public override string RawUrl => RequestUrl.PathAndQuery;
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override Stream InputStream => new MemoryStream(Encoding.UTF8.GetBytes(Body));
        }

        private sealed class Response : HttpResponseBase
        {
            public readonly MemoryStream Output = new MemoryStream();
            public override NameValueCollection Headers { get; } = new NameValueCollection();
            public override string ContentType { get; set; }
            public override int StatusCode { get; set; }
            public override string StatusDescription { get; set; }
            public override Stream OutputStream => Output;
            public override void AddHeader(string name, string value) => Headers.Add(name, value);
            public override HttpCachePolicyBase Cache { get; } = new CachePolicy();
            public override bool Buffer { get; set; }
        }

        private sealed class CachePolicy : HttpCachePolicyBase
        {
            public override HttpCacheVaryByParams VaryByParams { get; } = new HttpCacheVaryByParams();
            public override void SetValidUntilExpires(bool validUntilExpires) { }
            public override void SetOmitVaryStar(bool omit) { }
            public override void SetNoServerCaching() { }
        }

        private sealed class Context : HttpContextBase
        {
            public readonly Request Req = new Request();
            public readonly Response Res = new Response();
            public override HttpRequestBase Request => Req;
            public override HttpResponseBase Response => Res;
        }

        [Fact]
        public void RequestUnderHandlerPathIsForwardedToTheCoreApiWithTheCurrentUsersToken()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "{\"Id\":7}");
                var options = new QuasaRoClientOptions
                {
                    ApiUrl = new Uri(api.Url + "apiv2/"),
                    SdkUser = new CredentialsOptions { Username = "sdk", Password = "secret" },
                    CurrentUser = new CredentialsOptions { Username = "editor" + api.Url },
                };
                var factory = new RestApiClientFactory(options, new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions())), null, NullLogger<RestApiClientFactory>.Instance, null);
                var context = new Context();
                context.Req.Method = "POST";
                context.Req.RequestUrl = new Uri("http://cms.local/site/quasarows/vaultservice/Find?v=V2");
                context.Req.Body = "{\"Id\":4}";
                context.Req.Headers.Add("Content-Type", "application/json");

                new CoreRestProxyHandler(options, factory, "quasarows").ProcessRequest(context);

                var token = api.Requests[0];
                Assert.Equal(("POST", "/apiv2/oauth/token"), (token.Method, token.Path));
                Assert.Contains("impersonate_as=editor", token.Body);
                Assert.Equal(("POST", "/apiv2/vaultservice/Find?v=V2", "Bearer tok1", "{\"Id\":4}"), api.Requests[1]);
                Assert.Equal(200, context.Res.StatusCode);
                Assert.Contains("{\"Id\":7}", Encoding.UTF8.GetString(context.Res.Output.ToArray()));
            }
        }

        [Fact]
        public void PreflightIsAnsweredForTheQuasaRoSiteOnly()
        {
            var options = new QuasaRoClientOptions { ApiUrl = new Uri("https://quasaro.local/apiv2/") };
            var handler = new CoreRestProxyHandler(options, null, "quasarows");
            string AllowedOrigin(string origin)
            {
                var context = new Context();
                context.Req.Method = "OPTIONS";
                context.Req.RequestUrl = new Uri("http://cms.local/quasarows/vaultservice/Find");
                context.Req.Headers.Add("Origin", origin);
                handler.ProcessRequest(context);
                return context.Res.Headers["Access-Control-Allow-Origin"];
            }

            Assert.Equal("https://quasaro.local", AllowedOrigin("https://quasaro.local"));
            Assert.Null(AllowedOrigin("https://other.example"));
        }

        [Fact]
        public void WebAppGetResultAsksUpstreamForTheClientsByteRange()
        {
            using (var api = new FakeApi())
            {
                foreach (var range in new[] { "bytes=0-99", "bytes=100-" })
                {
                    var context = new Context();
                    context.Req.Headers.Add("Range", range);
                    new HttpGetActionResult(new Uri(api.Url + "media")).ExecuteResult(new ControllerContext { HttpContext = context });
                    Assert.Equal(range, api.Range);
                }
            }
        }
    }
}
