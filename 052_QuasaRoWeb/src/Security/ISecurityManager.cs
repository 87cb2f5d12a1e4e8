/*
 * Security manager lifecycle: initialize from configuration, wire authentication into the OWIN app
 * builder, and sign out.
 */
using QuasaRo.Common.Security;
using Owin;

namespace QuasaRo.Web.Security
{
    public interface ISecurityManager : IClientSecurityManager
    {
        void Initialize(ISecurityManagerConfiguration configuration);
        void ConfigureAuth(IAppBuilder app);
        void SignOut(SignOutRequest request);
    }
}
