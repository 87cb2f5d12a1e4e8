using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Claims;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Tests.Services;
using QuasaRo.Tests.Web;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.FederatedSignIn
{
    /// <summary>The identity-provider stand-in (stubs/IdentityProvider), signing in the user of its file.</summary>
    public sealed class IdentityProviderStandIn : StandIn
    {
        public IdentityProviderStandIn(string userFile) : base("IdentityProvider", "\"" + userFile + "\"") { }

        public string Url => BaseUrl.Replace("http://", "https://");
    }

    /// <summary>
    /// The web app of this folder (set up with forms sign-in, as WebAppFixture does) and the identity-provider stand-in,
    /// whose certificate Mono is told to trust (`cert-sync --user`, as the README says) so the app reads its metadata.
    /// The role claim "QuasaRoAdmins" is made a global administrator.
    /// </summary>
    public sealed class FederatedSignInFixture : IDisposable
    {
        public const string Role = "QuasaRoAdmins";
        readonly string _folder = Path.Combine(Path.GetTempPath(), "idp-" + Guid.NewGuid().ToString("N"));

        public WebAppFixture App { get; }
        public IdentityProviderStandIn IdentityProvider { get; }

        public FederatedSignInFixture()
        {
            Directory.CreateDirectory(_folder);
            // the Graph stand-in's directory for Entra ID, named by the connection string GraphDirectory (./build.sh web)
            File.WriteAllText(Path.Combine(_folder, "directory.json"), @"{
                ""Users"": [ { ""Id"": ""u-anna"", ""DisplayName"": ""Anna Berg"" }, { ""Id"": ""u-erik"", ""DisplayName"": ""Erik Lund"" } ],
                ""Groups"": [ { ""Id"": ""g-editors"", ""DisplayName"": ""Editors"" }, { ""Id"": ""g-sales"", ""DisplayName"": ""Sales"" } ],
                ""Applications"": [ { ""AppId"": ""quasaro-app"", ""AppRoles"": [ { ""DisplayName"": ""Extra admins"", ""Value"": ""QuasaRoAdmins"" } ] } ] }");
            Environment.SetEnvironmentVariable("QUASARO_WEB_CONN_GraphDirectory", Path.Combine(_folder, "directory.json"));
            App = new WebAppFixture();
            File.WriteAllText(Path.Combine(_folder, "user.json"),
                "{\"name\":\"Anna Berg\",\"email\":\"anna.berg@example.test\",\"objectId\":\"u-anna\",\"roles\":[\"" + Role + "\"],\"groups\":[\"g-editors\"]}");
            IdentityProvider = new IdentityProviderStandIn(Path.Combine(_folder, "user.json"));
            File.WriteAllText(Path.Combine(_folder, "idp.pem"), new WebClient().DownloadString(IdentityProvider.Url + "/certificate"));
            using (var sync = Process.Start(new ProcessStartInfo("cert-sync", "--quiet --user \"" + Path.Combine(_folder, "idp.pem") + "\"") { UseShellExecute = false }))
                sync.WaitForExit();
            using (var api = App.ApiClient())
                Assert.True(api.PostAsync("apiv2/globalroleidentityservice/store",
                    JsonBody(new { ClaimType = ClaimTypes.Role, ClaimValue = Role, Roles = GlobalRoles.Administrator })).Result.IsSuccessStatusCode);
        }

        /// <summary>Switches the sign-in method as a hosting administrator does (REST call, restart) and waits until the
        /// restarted app's site root sends the browser to the identity provider.</summary>
        public void Switch(string type, string configuration)
        {
            string started;
            using (var api = App.ApiClient())
            {
                started = Started(api);
                Assert.Equal(HttpStatusCode.NoContent, api.PostAsync("apiv2/hosting/authentication/securityfactoryconfiguration", JsonBody(new { type, configuration })).Result.StatusCode);
                Assert.Equal(HttpStatusCode.NoContent, api.PutAsync("apiv2/hosting/instance/restart", null).Result.StatusCode);
            }
            using (var session = App.NewSession())
                Until(() =>
                {
                    using (var api = App.ApiClient())
                        return Started(api) != started && session.Get("").Headers.Location?.OriginalString.StartsWith(IdentityProvider.Url) == true ? "" : null;
                });
        }

        /// <summary>What get answers, asked again while it fails or answers null (the app restarts), for up to 5 minutes.</summary>
        static T Until<T>(Func<T> get) where T : class
        {
            var deadline = DateTime.UtcNow.AddMinutes(5);
            while (true)
            {
                try
                {
                    var value = get();
                    if (value != null) return value;
                }
                catch (Exception) when (DateTime.UtcNow < deadline) { }
                if (DateTime.UtcNow > deadline) throw new TimeoutException("the app did not restart with the new sign-in method");
                Thread.Sleep(3000);
            }
        }

        static string Started(HttpClient api) => JObject.Parse(api.GetStringAsync("apiv2/hosting/instance/info").Result)["applicationStarted"].ToString();

        /// <summary>
        /// Signs in as a browser does: the site root leads to the identity provider, whose page posts the token back to
        /// the realm (or wreply); that answer signs the session in. Checks the token's claims and the role's global role.
        /// </summary>
        public WebSession SignIn(bool wreply)
        {
            var session = App.NewSession();
            var challenge = session.Get("").Headers.Location.OriginalString;
            Assert.Contains("wa=wsignin1.0", challenge);
            Assert.Contains("wtrealm=" + Uri.EscapeDataString(App.BaseUrl.ToString()), challenge);
            Assert.Equal(wreply, challenge.Contains("wreply="));
            var page = WebSession.Text(session.Get(challenge));
            var action = WebUtility.HtmlDecode(Regex.Match(page, "<form[^>]*action=\"([^\"]*)\"").Groups[1].Value);
            var reply = session.Send(HttpMethod.Post, action, WebSession.FormOf(page, null));
            Assert.True(reply.StatusCode == HttpStatusCode.Found, "the identity provider's reply answered " + (int)reply.StatusCode + ": " + WebSession.Text(reply));

            var user = JObject.Parse(Page(session, "apiv2/account/user"));
            foreach (var claim in new[] { "Anna Berg", "anna.berg@example.test", Role, "u-anna", "g-editors" })
                Assert.Contains(user["claims"], c => (string)c["value"] == claim);
            Assert.Equal(GlobalRoles.Administrator, JToken.Parse(Page(session, "apiv2/globalroleidentityservice/getrolesforcurrentuser")).ToObject<GlobalRoles>());
            return session;
        }

        /// <summary>Signs out: the app clears its cookie and sends the browser to the identity provider's sign-out.</summary>
        public void SignOut(WebSession session)
        {
            var signOut = session.Get("account/logout").Headers.Location?.OriginalString;
            Assert.StartsWith(IdentityProvider.Url, signOut);
            Assert.Contains("wa=wsignout1.0", signOut);
            Assert.Contains(session.Get(signOut).StatusCode, new[] { HttpStatusCode.OK, HttpStatusCode.Found });
            Assert.NotEqual(HttpStatusCode.OK, session.Get("apiv2/account/user").StatusCode);
        }

        public void Dispose()
        {
            IdentityProvider?.Dispose();
            App.Dispose();
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("FederatedSignIn")]
    public class FederatedSignInCollection : ICollectionFixture<FederatedSignInFixture> { }

    /// <summary>Sign-in through ADFS (032) and Microsoft Entra ID (027), switched to as the README says, against the
    /// identity-provider stand-in.</summary>
    [Collection("FederatedSignIn")]
    public class FederatedSignInTests
    {
        readonly FederatedSignInFixture _f;

        public FederatedSignInTests(FederatedSignInFixture f) { _f = f; }

        [Fact]
        public void AUserSignsInThroughAdfsWithTheTokensClaimsAndRoleAndSignsOut()
        {
            _f.Switch("QuasaRo.Adfs.Providers.AdfsSecurityManager, QuasaRo.Adfs.Providers",
                "Wtrealm=" + _f.App.BaseUrl + ";Metadata=" + _f.IdentityProvider.Url + "/metadata");
            using (var session = _f.SignIn(wreply: false))
                _f.SignOut(session);
        }

        [Fact]
        public void AUserSignsInThroughEntraIdAndTheVaultDialogFindsTheDirectorysUsersAndGroups()
        {
            _f.Switch("QuasaRo.Adal.Providers.AdalSecurityManager, QuasaRo.Adal.Providers",
                "Tenant=example;Wtrealm=" + _f.App.BaseUrl + ";ClientId=quasaro-app;AppKey=app-key;Metadata=" + _f.IdentityProvider.Url + "/metadata");
            using (var session = _f.SignIn(wreply: true))
            {
                var found = JArray.Parse(WebSession.Text(session.Send(HttpMethod.Post, "vault/getidentities",
                    WebSession.FormOf(Page(session, "vault"), Values("searchString", "e*"), "vault/getidentities"))));
                var values = found.Select(i => (string)i["ClaimValue"]).ToList();
                Assert.Contains("u-erik", values);
                Assert.Contains("g-editors", values);
                Assert.Contains(FederatedSignInFixture.Role, values);
                Assert.DoesNotContain("g-sales", values);
                _f.SignOut(session);
            }
        }
    }
}
