using QuasaRo.Web.Security;
using Owin;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// Sign-in with Microsoft Entra ID (WS-Federation), with directory look-ups through Microsoft Graph.
    /// </summary>
    public class AdalSecurityManager : SecurityManagerBase
    {
        public AdalConfigHelper Config { get; private set; }

        public override void Initialize(ISecurityManagerConfiguration configuration)
        {
            Config = new AdalConfigHelper(configuration);
        }

        public override void ConfigureAuth(IAppBuilder app)
        {
            var client = new AdalClient(Config);
            app.UseAdalAuthentication(Config);
            app.CreatePerOwinContext<IIdentityDescriptorService>(() => new AdalIdentityDescriptorService(client));
        }
    }
}
