using System.Collections.Generic;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuasaRo.Tests.Web
{
    /// <summary>Sign-in through the forms sign-in (Account/Login) and the OAuth token endpoint, against the running app.</summary>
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
    }
}
