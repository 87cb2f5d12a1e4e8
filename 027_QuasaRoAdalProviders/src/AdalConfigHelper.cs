using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using QuasaRo.Web.Security;
using Microsoft.Graph;
using Newtonsoft.Json.Linq;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// Settings of the Entra ID sign-in, read from the security manager's connection string:
    /// Tenant, Wtrealm, ClientId, AppKey, and optionally Metadata, LoggedOutUrl, LogoutUrl,
    /// CacheTimeout, ForceHttpsWReply, ForceLoggedOutUrlAsWReply and Authority.
    /// </summary>
    public class AdalConfigHelper
    {
        public AdalConfigHelper(ISecurityManagerConfiguration configuration)
        {
            if (configuration == null)
                throw new ArgumentNullException(nameof(configuration));

            Tenant = configuration["Tenant"];
            Realm = configuration["Wtrealm"];
            ClientId = configuration["ClientId"];
            AppKey = configuration["AppKey"];
            Authority = (configuration["Authority"] ?? "https://login.microsoftonline.com").TrimEnd('/');
            Metadata = configuration["Metadata"] ?? Authority + "/" + Tenant + "/federationmetadata/2007-06/federationmetadata.xml";
            LoggedOutUrl = configuration["LoggedOutUrl"] ?? "/";
            LogoutUrl = configuration["LogoutUrl"] ?? "/logout";
            CacheTimeout = configuration.GetAsTimeSpan("CacheTimeout", TimeSpan.FromMinutes(10));
            ForceHttpsWReply = configuration.GetAsBool("ForceHttpsWReply");
            ForceLoggedOutUrlAsWReply = configuration.GetAsBool("ForceLoggedOutUrlAsWReply");
        }

        public string Tenant { get; }
        public string Realm { get; }
        public string ClientId { get; }
        public string AppKey { get; }
        public string Authority { get; }
        public string Metadata { get; }
        public string LoggedOutUrl { get; }
        public string LogoutUrl { get; }
        public TimeSpan CacheTimeout { get; }
        public bool ForceHttpsWReply { get; }
        public bool ForceLoggedOutUrlAsWReply { get; }

        /// <summary>
        /// A Graph client that signs its requests with an app-only token got with ClientId and AppKey.
        /// </summary>
        public GraphServiceClient GetClient()
        {
            return new GraphServiceClient(new DelegateAuthenticationProvider(async request =>
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AcquireTokenAsync().ConfigureAwait(false));
            }));
        }

        private async Task<string> AcquireTokenAsync()
        {
            using (var http = new HttpClient())
            {
                var response = await http.PostAsync(Authority + "/" + Tenant + "/oauth2/v2.0/token", new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    { "grant_type", "client_credentials" },
                    { "client_id", ClientId },
                    { "client_secret", AppKey },
                    { "scope", "https://graph.microsoft.com/.default" },
                })).ConfigureAwait(false);
                response.EnsureSuccessStatusCode();
                return (string)JObject.Parse(await response.Content.ReadAsStringAsync().ConfigureAwait(false))["access_token"];
            }
        }
    }
}
