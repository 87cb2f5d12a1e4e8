using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Web.Security;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.WsFederation;
using Owin;

namespace QuasaRo.Adfs.Providers
{
    /// <summary>
    /// Sign-in through an ADFS server by WS-Federation, kept in a cookie. Configured by a
    /// connection string with "Wtrealm" (this application's realm) and "Metadata" (the federation
    /// metadata address).
    /// </summary>
    public class AdfsSecurityManager : SecurityManagerBase
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(AdfsSecurityManager));

        public string Realm { get; private set; }

        public string Metadata { get; private set; }

        public override void Initialize(ISecurityManagerConfiguration configuration)
        {
            if (configuration == null)
            {
                return;
            }
            Realm = configuration["Wtrealm"];
            Metadata = configuration["Metadata"];
        }

        public override void ConfigureAuth(IAppBuilder app)
        {
            app.SetDefaultSignInAsAuthenticationType(CookieAuthenticationDefaults.AuthenticationType);
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = CookieAuthenticationDefaults.AuthenticationType,
                CookieName = SecurityManagerFactory.GetCookieName("adfs"),
            });

            Log.Debug("adding Ws Federation auth: " + Metadata);
            app.UseWsFederationAuthentication(new WsFederationAuthenticationOptions
            {
                Wtrealm = Realm,
                MetadataAddress = Metadata,
                Notifications = new WsFederationAuthenticationNotifications
                {
                    SecurityTokenValidated = ctx =>
                    {
                        // Every identity the federation server vouches for counts as approved.
                        ctx.AuthenticationTicket.Identity.AddClaim(new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
                        return Task.CompletedTask;
                    },
                },
            });
            app.UseStageMarker(PipelineStage.Authenticate);

            // The federation server offers no directory search here: a searched name is taken as it is.
            app.CreatePerOwinContext<IIdentityDescriptorService>(() => new DummyIdentityDescriptorService());
        }
    }
}
