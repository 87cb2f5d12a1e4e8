using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using Microsoft.AspNet.Identity.Owin;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Sign-in, registration, password reset and sign-out with the configured local security
    /// manager (the MVC login page, e.g. MembershipSecurityManager.LoginPath "/Account/Login").
    /// </summary>
    public class AccountController : Controller
    {
        private static ISecurityManager SecurityManager => SecurityManagerFactory.Instance.SecurityManager;

        private static ILocalSecurityManager LocalSecurityManager => SecurityManager as ILocalSecurityManager;

        [AllowAnonymous]
        public ActionResult Login(string returnUrl)
        {
            if (LocalSecurityManager == null)
            {
                return HttpNotFound("The configured security manager has no local sign-in.");
            }
            return View(CreateLoginModel(new LoginModel { ReturnUrl = returnUrl }));
        }

        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Login(LoginModel model)
        {
            if (LocalSecurityManager == null)
            {
                return HttpNotFound("The configured security manager has no local sign-in.");
            }
            if (!ModelState.IsValid)
            {
                return View(CreateLoginModel(model));
            }
            try
            {
                await LocalSecurityManager.LoginAsync(HttpContext, model);
            }
            catch (FormInputException ex)
            {
                ModelState.AddModelError(string.Empty, ex.Message);
                return View(CreateLoginModel(model));
            }
            return RedirectToLocal(model.ReturnUrl);
        }

        [AllowAnonymous]
        public ActionResult Register()
        {
            if (LocalSecurityManager?.EnableRegisterUser != true)
            {
                return HttpNotFound();
            }
            return View(new RegisterViewModel());
        }

        /// <summary>
        /// Creates the user (approved or not as the security manager decides) and signs it in.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> Register(RegisterViewModel model)
        {
            if (LocalSecurityManager?.EnableRegisterUser != true)
            {
                return HttpNotFound();
            }
            if (!ModelState.IsValid)
            {
                return View(model);
            }
            var result = await LocalSecurityManager.GetUserManager(HttpContext).CreateUserAsync(model.Username, model.Password, model.Email, null);
            if (!result.Succeeded)
            {
                foreach (var error in result.Errors ?? Enumerable.Empty<string>())
                {
                    ModelState.AddModelError(string.Empty, error);
                }
                return View(model);
            }
            await LocalSecurityManager.SignInUserAsync(HttpContext, result.User);
            return result.User.IsApproved ? RedirectToLocal(null) : RedirectToAction("WaitingForApproval");
        }

        [AllowAnonymous]
        public ActionResult WaitingForApproval(string returnUrl)
        {
            return View();
        }

        [AllowAnonymous]
        public ActionResult ForgotPassword()
        {
            if (LocalSecurityManager == null)
            {
                return HttpNotFound();
            }
            return View(new ForgotPasswordViewModel());
        }

        /// <summary>
        /// Sends the password-reset mail; the confirmation page is the same whether or not the
        /// address is known.
        /// </summary>
        [HttpPost]
        [AllowAnonymous]
        [ValidateAntiForgeryToken]
        public async Task<ActionResult> ForgotPassword(ForgotPasswordViewModel model)
        {
            if (LocalSecurityManager == null)
            {
                return HttpNotFound();
            }
            if (!ModelState.IsValid)
            {
                return View(model);
            }
            await LocalSecurityManager.RequestPasswordResetAsync(HttpContext, model);
            return View("ForgotPasswordConfirmation");
        }

        /// <summary>
        /// Signs out with the configured security manager, which may redirect to its own sign-out
        /// (federated managers); otherwise the logged-out page is shown.
        /// </summary>
        public ActionResult Logout()
        {
            Session?.Abandon();
            SecurityManager.SignOut(new SignOutRequest
            {
                HttpContext = HttpContext,
                RedirectUri = Url.Action("LoggedOut")
            });
            return new EmptyResult();
        }

        [AllowAnonymous]
        public ActionResult LoggedOut()
        {
            var loginUrl = Request.Url == null ? null : new Uri(Request.Url, Url.Action("Login"));
            return View(new LoggedOutModel { LoginAgainUrl = loginUrl });
        }

        private LoginModel CreateLoginModel(LoginModel model)
        {
            model.AllowRegister = LocalSecurityManager?.EnableRegisterUser == true;
            model.LoginProviders = HttpContext.GetOwinContext().Authentication.GetExternalAuthenticationTypes().ToList();
            return model;
        }

        private ActionResult RedirectToLocal(string returnUrl)
        {
            if (!string.IsNullOrEmpty(returnUrl) && Url.IsLocalUrl(returnUrl))
            {
                return Redirect(returnUrl);
            }
            return Redirect("~/");
        }
    }
}
