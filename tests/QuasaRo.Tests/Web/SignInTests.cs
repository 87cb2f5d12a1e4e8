using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuasaRo.Tests.Web
{
    /// <summary>Sign-in through the forms sign-in (Account/Login) and the OAuth token endpoint, and whom the job monitor lets in, against the running app.</summary>
    [Collection("WebApp")]
    public class SignInTests
    {
        readonly WebAppFixture _app;

        public SignInTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void TheAdministratorSignsInAndOutAndAWrongPasswordIsRefused()
        {
            using (var wrong = _app.NewSession())
            {
                var refused = wrong.PostForm("account/login", new Dictionary<string, string> { ["Username"] = WebAppFixture.AdminUsername, ["Password"] = "wrong" });
                Assert.Equal(HttpStatusCode.OK, refused.StatusCode);
                Assert.Equal(HttpStatusCode.Unauthorized, wrong.Get("apiv2/account/user").StatusCode);
            }
            using (var session = _app.SignIn())
            {
                var user = session.Get("apiv2/account/user");
                Assert.Equal(HttpStatusCode.OK, user.StatusCode);
                Assert.Equal(WebAppFixture.AdminEmail, (string)JObject.Parse(WebSession.Text(user))["email"]);

                session.Get("account/logout");
                Assert.Equal(HttpStatusCode.Unauthorized, session.Get("apiv2/account/user").StatusCode);
            }
        }

        [Fact]
        public void AClientCredentialsTokenAuthorisesRestCalls()
        {
            using (var anonymous = _app.NewSession())
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Get("apiv2/account/user").StatusCode);
            using (var api = _app.ApiClient())
            {
                var user = JObject.Parse(api.GetStringAsync("apiv2/account/user").Result);
                Assert.Contains(user["claims"], c => (string)c["value"] == WebAppFixture.ClientId);
            }
            // a wrong secret gets the token endpoint's own error answer, once, and no sign-in redirect
            var refused = Assert.Throws<System.InvalidOperationException>(() => _app.GetToken(WebAppFixture.ClientId, "wrong"));
            Assert.StartsWith("token endpoint answered 400: {\"error\":\"invalid_client\",\"error_description\":\"Incorrect client credentials.\"}\n", refused.Message);
        }

        [Fact]
        public void TheJobMonitorRefusesAnonymousVisitorsAndUsersWhoAreNotGlobalAdministrators()
        {
            using (var anonymous = _app.NewSession())
            {
                // the dashboard's 401, which the cookie sign-in turns into its redirect (an Ajax request keeps the 401)
                foreach (var path in new[] { "jobmonitor/", "jobmonitor/recurring" })
                {
                    var refused = anonymous.Get(path);
                    Assert.Equal(HttpStatusCode.Found, refused.StatusCode);
                    Assert.Contains("/Account/Login?ReturnUrl=", refused.Headers.Location.OriginalString);
                }
                var ajax = new HttpRequestMessage(HttpMethod.Get, "jobmonitor/recurring");
                ajax.Headers.Add("X-Requested-With", "XMLHttpRequest");
                Assert.Equal(HttpStatusCode.Unauthorized, anonymous.Client.SendAsync(ajax).Result.StatusCode);
            }
            var user = "monitor" + Guid.NewGuid().ToString("N").Substring(0, 8);
            using (var admin = _app.SignIn())
            {
                Assert.Contains("Recurring Jobs", WebPages.Page(admin, "jobmonitor/recurring"));
                WebPages.Found(admin.PostForm("utility/user/create", WebPages.Values("Username", user, "Email", user + "@example.com",
                    "Password", "User-pass-1", "RepeatPassword", "User-pass-1", "IsApproved", "true")));
            }
            using (var session = _app.SignIn(user, "User-pass-1"))
                Assert.Equal(HttpStatusCode.Forbidden, session.Get("jobmonitor/").StatusCode);
        }
    }
}
