using System;
using System.Threading.Tasks;
using System.Web;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Web.Properties;
using QuasaRo.Web.Security;
using QuasaRo.Web.Security.Identity;
using Microsoft.AspNet.Identity;
using Microsoft.AspNet.Identity.Owin;
using Microsoft.Owin;
using Microsoft.Owin.Security.Cookies;
using Owin;

namespace QuasaRo.Web
{
    /// <summary>
    /// Local accounts in the ASP.NET Identity tables of the "Database" connection, signed in with
    /// the application cookie.
    /// </summary>
    public class IdentitySecurityManager : SecurityManagerBase, ILocalSecurityManager
    {
        // ReSharper disable once InconsistentNaming
        private static readonly ILog Log = LogManager.GetLogger(typeof(IdentitySecurityManager));

        public const string LoginPath = "/Account/Login";

        public IdentitySecurityManagerConfiguration Configuration { get; private set; } = new IdentitySecurityManagerConfiguration();

        /// <summary>
        /// Claims a user got from an external login provider have types that start with this, so
        /// they can be removed with the login.
        /// </summary>
        public static string GetLoginProviderClaimBaseType(string loginProvider)
        {
            return "http://schemas.quasaro.se/ws/2016/identity/claims/" + loginProvider.ToLowerInvariant() + "/";
        }

        public override void Initialize(ISecurityManagerConfiguration configuration)
        {
            if (configuration is JsonSecurityManagerConfiguration)
            {
                Configuration = configuration.GetConfiguration<IdentitySecurityManagerConfiguration>() ?? new IdentitySecurityManagerConfiguration();
            }
            else if (configuration != null)
            {
                // A connection-string configuration names the same settings as keys.
                Configuration = new IdentitySecurityManagerConfiguration
                {
                    ApproveLocalUserOnRegister = configuration.GetAsBool("ApproveLocalUserOnRegister"),
                    EnableRegisterUser = configuration.GetAsBool("EnableRegisterUser"),
                    DefaultExternalProvider = configuration["DefaultExternalProvider"],
                };
            }
            EnableRegisterUser = Configuration.EnableRegisterUser;
        }

        public override void ConfigureAuth(IAppBuilder app)
        {
            app.CreatePerOwinContext(ApplicationDbContext.Create);
            app.CreatePerOwinContext<ApplicationUserManager>(ApplicationUserManager.Create);
            app.CreatePerOwinContext<ApplicationRoleManager>(ApplicationRoleManager.Create);
            app.CreatePerOwinContext<ApplicationSignInManager>(ApplicationSignInManager.Create);
            app.CreatePerOwinContext<IIdentityDescriptorService>((options, context) =>
                new LocalIdentityDescriptorService(context.GetUserManager<ApplicationUserManager>(), context.Get<ApplicationRoleManager>()));

            app.UseCookieAuthentication(new CookieAuthenticationOptions
            {
                AuthenticationType = DefaultAuthenticationTypes.ApplicationCookie,
                LoginPath = new PathString(LoginPath),
                CookieName = SecurityManagerFactory.GetCookieName("identity"),
                Provider = new CookieAuthenticationProvider
                {
                    // The cookie is checked against the user's security stamp now and then, so a
                    // changed password or a removed login signs the other sessions out.
                    OnValidateIdentity = SecurityStampValidator.OnValidateIdentity<ApplicationUserManager, ApplicationUser>(
                        TimeSpan.FromMinutes(30),
                        (manager, user) => user.GenerateUserIdentityAsync(manager))
                }
            });
        }

        public ILocalUserManager GetUserManager(HttpContextBase context)
        {
            return GetUserManager(context.GetOwinContext());
        }

        public ILocalUserManager GetUserManager(IOwinContext context)
        {
            return context.GetUserManager<ApplicationUserManager>();
        }

        public ILocalRoleManager GetRoleManager(HttpContextBase context)
        {
            return context.GetOwinContext().Get<ApplicationRoleManager>();
        }

        /// <summary>
        /// Throws FormInputException with the reason when the user cannot sign in. A wrong password
        /// counts towards the user's lockout.
        /// </summary>
        public async Task LoginAsync(HttpContextBase httpContext, ILoginModel model)
        {
            var owinContext = httpContext.GetOwinContext();
            var userManager = owinContext.GetUserManager<ApplicationUserManager>();
            var result = await userManager.ValidateUserAsync(model.Username, model.Password);
            var user = await userManager.FindByNameAsync(model.Username);

            switch (result.Status)
            {
                case ValidateUserStatus.Ok:
                    break;
                case ValidateUserStatus.AccountLockedOut:
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Account_is_locked_out);
                case ValidateUserStatus.AccountIsNotApproved:
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Account_is_not_approved);
                default:
                    if (user != null)
                    {
                        await userManager.AccessFailedAsync(user.Id);
                    }
                    Log.Info("Failed login for " + model.Username);
                    throw new FormInputException(MembeshipSecurityManager.Login_Error_Invalid_username_or_password);
            }

            await userManager.ResetAccessFailedCountAsync(user.Id);
            user.LastLoginDate = DateTime.UtcNow;
            await userManager.UpdateAsync(user);

            await owinContext.Get<ApplicationSignInManager>().SignInAsync(user, model.RememberMe, false);
        }

        public async Task ReSignInCurrentUserAsync(HttpContextBase httpContext)
        {
            var owinContext = httpContext.GetOwinContext();
            var userId = owinContext.Authentication.User?.Identity?.GetUserId();
            if (string.IsNullOrEmpty(userId))
            {
                return;
            }

            var user = await owinContext.GetUserManager<ApplicationUserManager>().FindByIdAsync(userId);
            if (user != null)
            {
                await SignInUserAsync(httpContext, user);
            }
        }

        /// <summary>
        /// Mails a link with a password reset token to the user with that e-mail address. An
        /// unknown address sends nothing and tells nobody.
        /// </summary>
        public async Task RequestPasswordResetAsync(HttpContextBase httpContext, IRequestPasswordResetModel model)
        {
            var userManager = httpContext.GetOwinContext().GetUserManager<ApplicationUserManager>();
            var user = await userManager.FindByEmailAsync(model.EmailAddress);
            if (user == null)
            {
                Log.Info("Password reset requested for unknown address " + model.EmailAddress);
                return;
            }

            var code = await userManager.GeneratePasswordResetTokenAsync(user.Id);
            var root = httpContext.Request.Url.GetLeftPart(UriPartial.Authority) + httpContext.Request.ApplicationPath.TrimEnd('/');
            var callbackUrl = root + "/Account/ResetPassword?userId=" + HttpUtility.UrlEncode(user.Id) + "&code=" + HttpUtility.UrlEncode(code);
            await userManager.SendEmailAsync(user.Id, "Reset Password", "Reset your password by clicking <a href=\"" + callbackUrl + "\">here</a>");
        }

        public bool EnableRegisterUser { get; set; }

        public bool UserOwnsCatalog => true;

        public string DefaultExternalProvider => Configuration.DefaultExternalProvider;

        public async Task SignInUserAsync(HttpContextBase httpContext, ILocalUser resultUser)
        {
            await httpContext.GetOwinContext().Get<ApplicationSignInManager>().SignInAsync((ApplicationUser)resultUser, false, false);
        }
    }
}
