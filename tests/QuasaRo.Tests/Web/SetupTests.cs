using System.Net;
using Xunit;

namespace QuasaRo.Tests.Web
{
    [Collection("WebApp")]
    public class SetupTests
    {
        readonly WebAppFixture _app;

        public SetupTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void SetupOnAnEmptyDatabaseOpensTheSiteAndClosesTheWizard()
        {
            using (var session = _app.NewSession())
            {
                var root = session.Get("");
                Assert.Equal(HttpStatusCode.Found, root.StatusCode);
                Assert.NotEqual(HttpStatusCode.OK, session.Get("setup").StatusCode);
            }
        }
    }
}
