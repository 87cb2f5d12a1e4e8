using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using Xunit;

namespace QuasaRo.Tests.Client
{
    /// <summary>
    /// The core REST API on 127.0.0.1: answers the token request itself and everything else
    /// through Handler; records every request.
    /// </summary>
    internal sealed class FakeApi : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private int _tokens;

        public readonly List<(string Method, string Path, string Authorization, string Body)> Requests = new List<(string, string, string, string)>();
        public Func<string, string, (int Status, string Body)> Handler = (path, body) => (200, "[]");
        public string Range;
        public string Url { get; }

        public FakeApi()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = $"http://127.0.0.1:{port}/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public global::QuasaRo.Client.Client CreateClient(bool clientCache = false)
        {
            var options = new QuasaRoClientOptions
            {
                ApiUrl = new Uri(Url + "apiv2/"),
                SdkUser = new CredentialsOptions { Username = "sdk", Password = "secret" },
                ClientCache = new ClientCacheOptions { Disabled = !clientCache },
            };
            return new global::QuasaRo.Client.Client(options, new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions())), new HttpRestClientChannelFactory(options));
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try { context = _listener.GetContext(); } catch (Exception) { return; }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream)) body = reader.ReadToEnd();
                var path = context.Request.Url.PathAndQuery;
                lock (Requests) Requests.Add((context.Request.HttpMethod, path, context.Request.Headers["Authorization"], body));
                Range = context.Request.Headers["Range"];
                var answer = path.StartsWith("/apiv2/oauth/token")
                    ? (200, "{\"access_token\":\"tok" + Interlocked.Increment(ref _tokens) + "\",\"token_type\":\"Bearer\",\"expires_in\":3600}")
                    : Handler(path, body);
                var bytes = Encoding.UTF8.GetBytes(answer.Item2);
                context.Response.StatusCode = answer.Item1;
                context.Response.ContentType = "application/json; charset=utf-8";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }

    public class RestChannelTests
    {
        [Fact]
        public void ServiceCallPostsJsonToServiceUrlWithBearerTokenFromClientCredentials()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "[{\"Id\":4,\"Name\":\"Pictures\"}]");
                var vaults = api.CreateClient().CreateChannel<IVaultService>().Find(new VaultQuery { Filter = { Id = 4 } });

                Assert.Equal("Pictures", Assert.Single(vaults).Name);
                var token = api.Requests[0];
                Assert.Equal(("POST", "/apiv2/oauth/token"), (token.Method, token.Path));
                Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("sdk:secret")), token.Authorization);
                Assert.Equal("grant_type=client_credentials", token.Body);
                var call = api.Requests[1];
                Assert.Equal(("POST", "/apiv2/vaultservice/Find?v=V2", "Bearer tok1"), (call.Method, call.Path, call.Authorization));
                Assert.Contains("\"Id\":4", call.Body);
            }
        }

        [Fact]
        public void ServerErrorsBecomeClientExceptionsWithTheServerErrorInside()
        {
            using (var api = new FakeApi())
            {
                var client = api.CreateClient();
                api.Handler = (path, body) => (500, "{\"Message\":\"An error has occurred.\",\"ExceptionMessage\":\"boom\",\"ExceptionType\":\"System.Exception\"}");
                var error = Assert.Throws<QuasaRoClientException>(() => client.CreateChannel<IVaultService>().Delete(3));
                Assert.Equal("boom", Assert.IsType<QuasaRoServerException>(error.InnerException).ServerMessage);

                api.Handler = (path, body) => (400, "{\"$type\":\"QuasaRo.Common.Lib.Wcf.WebFaultDetail, QuasaRo.Common\",\"Type\":\"System.UnauthorizedAccessException\",\"Message\":\"denied\"}");
                error = Assert.Throws<QuasaRoClientException>(() => client.CreateChannel<IVaultService>().Delete(3));
                Assert.Equal("denied", Assert.IsType<UnauthorizedAccessException>(error.InnerException).Message);
            }
        }

        [Fact]
        public void ResponseTypesAreBoundOnlyToQuasaRoTypesAndTheirCollections()
        {
            using (var api = new FakeApi())
            {
                var channel = api.CreateClient().CreateChannel<IVaultService>();
                const string deleted = "{\"$type\":\"System.Collections.{0}`1[[QuasaRo.Common.Data.Vault, QuasaRo.Common]], mscorlib\",\"$values\":[{\"Id\":4,\"Name\":\"Old\"}]}";
                api.Handler = (path, body) => (200, deleted.Replace("{0}", "Generic.List"));
                Assert.Equal("Old", Assert.Single(channel.GetDeletedVaults(0, 10)).Name);

                api.Handler = (path, body) => (200, deleted.Replace("{0}", "ObjectModel.Collection"));
                Assert.Throws<Newtonsoft.Json.JsonSerializationException>(() => channel.GetDeletedVaults(0, 10));
            }
        }

        [Fact]
        public void UnauthorizedCallIsRetriedOnceWithANewToken()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (401, "");
                Assert.Throws<QuasaRoClientException>(() => api.CreateClient().CreateChannel<IVaultService>().Delete(3));

                var calls = api.Requests.FindAll(r => r.Path.StartsWith("/apiv2/vaultservice/"));
                Assert.Equal(new[] { "Bearer tok1", "Bearer tok2" }, calls.ConvertAll(r => r.Authorization));
            }
        }
    }
}
