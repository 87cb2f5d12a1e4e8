using System.Threading.Tasks;
using System.Web;
using QuasaRo.Common.Security;
using Microsoft.Owin;
using Owin;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// Local account security: user and role managers per request, sign-in, and password reset.
    /// </summary>
    public interface ILocalSecurityManager : ISecurityManager, IClientSecurityManager
    {
        /// <summary>
        /// One overload per hosting context, for callers that have only a System.Web or only an
        /// OWIN context.
        /// </summary>
        ILocalUserManager GetUserManager(HttpContextBase context);
        ILocalUserManager GetUserManager(IOwinContext context);
        ILocalRoleManager GetRoleManager(HttpContextBase context);
        Task LoginAsync(HttpContextBase httpContext, ILoginModel model);
        /// <summary>
        /// Resigns in current user. Can return when there is no user signed in.
        /// Sets the local security context to the local user. (Not external provider user).
        /// </summary>
        /// <param name="httpContext"></param>
        /// <returns></returns>
        Task ReSignInCurrentUserAsync(HttpContextBase httpContext);
        Task RequestPasswordResetAsync(HttpContextBase httpContext, IRequestPasswordResetModel model);


        // Config
        bool EnableRegisterUser { get; set; }
        /// <summary>
        /// Read-only settings, unlike EnableRegisterUser, which can also be set.
        /// </summary>
        bool UserOwnsCatalog { get; }
        string DefaultExternalProvider { get; }

        // Methods
        Task SignInUserAsync(HttpContextBase httpContext, ILocalUser resultUser);
    }
}
