/*
 * Binds the Identity sign-in manager to ApplicationUser, so sign-ins build their claims through
 * GenerateUserIdentityAsync. Create takes the user manager and authentication manager from the
 * OWIN context.
 */
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security;

namespace QuasaRo.Web.Security.Identity
{
    public class ApplicationSignInManager : SignInManager<ApplicationUser, string>
    {
        public ApplicationSignInManager(ApplicationUserManager userManager, IAuthenticationManager authenticationManager) : base(userManager, authenticationManager)
        { }

        public override Task<ClaimsIdentity> CreateUserIdentityAsync(ApplicationUser user)
        {
            // The cast holds because the constructor accepts only an ApplicationUserManager.
            return user.GenerateUserIdentityAsync((ApplicationUserManager)UserManager);

        }

        public static ApplicationSignInManager Create(IdentityFactoryOptions<ApplicationSignInManager> options, IOwinContext context)
        {
            return new ApplicationSignInManager(context.GetUserManager<ApplicationUserManager>(), context.Authentication);
        }
    }
}
