using System.Linq;
using System.Net.Mail;
using System.Security.Claims;
using System.Threading.Tasks;
using System.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Web.Properties;
using QuasaRo.Web.Security;
using QuasaRo.Web.Security.Membership;
using Microsoft.AspNet.Identity;
using Microsoft.Owin;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Owin;

namespace QuasaRo.Web
{
    /// <summary>
    /// Local accounts in the configured System.Web membership and role providers, signed in with
    /// a cookie that holds the user's claims. The manager the factory falls back to.
    /// </summary>
    public class MembershipSecurityManager : SecurityManagerBase, ILocalSecurityManager
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILog Log = LogManager.GetLogger(typeof(MembershipSecurityManager));

        public const string LoginPath = "/Account/Login";

        /// <summary>
        /// Reads "EnableRegisterUser" from a connection-string configuration; a JSON one has no keys to read.
        /// </summary>
        public override void Initialize(ISecurityManagerConfiguration configuration)
        {
            if (configuration != null && !(configuration is JsonSecurityManagerConfiguration))
            {
                EnableRegisterUser = configuration.GetAsBool("EnableRegisterUser");
            }
        }

        public override void ConfigureAuth(IAppBuilder app)
        {
            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = DefaultAuthenticationTypes.ApplicationCookie,
                LoginPath = new PathString(LoginPath),
                CookieName = SecurityManagerFactory.GetCookieName("Smp"),
            });
            app.CreatePerOwinContext<IIdentityDescriptorService>(() =>
                new LocalIdentityDescriptorService(new MembershipLocalUserManager(), new MembershipLocalRoleManager(new MembershipLocalUserManager())));
        }

        public ILocalUserManager GetUserManager(HttpContextBase context)
        {
            return new MembershipLocalUserManager();
        }

        public ILocalUserManager GetUserManager(IOwinContext context)
        {
            return new MembershipLocalUserManager();
        }

        public ILocalRoleManager GetRoleManager(HttpContextBase context)
        {
            return new MembershipLocalRoleManager(new MembershipLocalUserManager());
        }

        /// <summary>
        /// Throws FormInputException with the reason when the user cannot sign in.
        /// </summary>
        public async Task LoginAsync(HttpContextBase httpContext, ILoginModel model)
        {
            var userManager = new MembershipLocalUserManager();
            var result = await userManager.ValidateUserAsync(model.Username, model.Password);
            switch (result.Status)
            {
                case ValidateUserStatus.Ok:
                    break;
                case ValidateUserStatus.AccountLockedOut:
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Account_is_locked_out);
                case ValidateUserStatus.AccountIsNotApproved:
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Account_is_not_approved);
                default:
                    Log.Info("Failed login for " + model.Username);
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Invalid_username_or_password);
            }

            await SignInAsync(httpContext, userManager, model.Username, model.RememberMe);
        }

        public async Task ReSignInCurrentUserAsync(HttpContextBase httpContext)
        {
            var identity = httpContext.GetOwinContext().Authentication.User?.Identity;
            if (identity == null || !identity.IsAuthenticated || string.IsNullOrEmpty(identity.Name))
            {
                return;
            }

            await SignInAsync(httpContext, new MembershipLocalUserManager(), identity.Name, false);
        }

        /// <summary>
        /// Resets the password of the user with that e-mail address and mails the new one. An
        /// unknown address sends nothing.
        /// </summary>
        public async Task RequestPasswordResetAsync(HttpContextBase httpContext, IRequestPasswordResetModel model)
        {
            var userName = System.Web.Security.Membership.Provider.GetUserNameByEmail(model.EmailAddress);
            if (string.IsNullOrEmpty(userName))
            {
                Log.Info("Password reset requested for unknown address " + model.EmailAddress);
                return;
            }

            var user = System.Web.Security.Membership.Provider.GetUser(userName, false);
            var newPassword = user.ResetPassword();
            using (var client = new SmtpClient())
            using (var mail = new MailMessage())
            {
                mail.To.Add(model.EmailAddress);
                mail.Subject = "Reset Password";
                mail.Body = "Your new password for " + userName + " is " + newPassword;
                await client.SendMailAsync(mail);
            }
        }

        public bool EnableRegisterUser { get; set; }

        public bool UserOwnsCatalog => true;

        public string DefaultExternalProvider => null;

        public Task SignInUserAsync(HttpContextBase httpContext, ILocalUser resultUser)
        {
            return SignInAsync(httpContext, new MembershipLocalUserManager(), resultUser.UserName, false);
        }

        private static async Task SignInAsync(HttpContextBase httpContext, MembershipLocalUserManager userManager, string userName, bool isPersistent)
        {
            var claims = await userManager.ValidateUserAndGetClaimsAsync(new ValidateUserAndGetClaimsRequest(userName, AuthenticationMethod.Default));
            var identity = new ClaimsIdentity(claims, DefaultAuthenticationTypes.ApplicationCookie, ClaimTypes.Name, ClaimTypes.Role);
            var authentication = httpContext.GetOwinContext().Authentication;
            authentication.SignOut(DefaultAuthenticationTypes.ExternalCookie);
            authentication.SignIn(new AuthenticationProperties { IsPersistent = isPersistent }, identity);
        }
    }
}
