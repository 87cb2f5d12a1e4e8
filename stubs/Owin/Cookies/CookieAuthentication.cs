// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// Microsoft.Owin.Security.Cookies. The signed-in identity is kept in a cookie protected with System.Web's MachineKey.
using System;
using System.Security.Claims;
using System.Threading.Tasks;
using Microsoft.Owin;
using Microsoft.Owin.Extensions;
using Microsoft.Owin.Security;
using Microsoft.Owin.Security.Cookies;
using Microsoft.Owin.Security.DataHandler;
using Microsoft.Owin.Security.Infrastructure;
using Microsoft.Owin.Security.Provider;

namespace Microsoft.Owin.Security.Cookies
{
    public static class CookieAuthenticationDefaults
    {
        public const string AuthenticationType = "Cookies";
        public const string CookiePrefix = ".AspNet.";
        public const string ReturnUrlParameter = "ReturnUrl";
    }

    public enum CookieSecureOption
    {
        SameAsRequest,
        Never,
        Always
    }

    public class CookieAuthenticationOptions : AuthenticationOptions
    {
        public CookieAuthenticationOptions()
            : base(CookieAuthenticationDefaults.AuthenticationType)
        {
            ReturnUrlParameter = CookieAuthenticationDefaults.ReturnUrlParameter;
            ExpireTimeSpan = TimeSpan.FromDays(14);
            SlidingExpiration = true;
            CookieHttpOnly = true;
            CookieSecure = CookieSecureOption.SameAsRequest;
            Provider = new CookieAuthenticationProvider();
        }

        public string CookieName { get; set; }
        public string CookieDomain { get; set; }
        public string CookiePath { get; set; }
        public bool CookieHttpOnly { get; set; }
        public CookieSecureOption CookieSecure { get; set; }
        public SameSiteMode? CookieSameSite { get; set; }
        public TimeSpan ExpireTimeSpan { get; set; }
        public bool SlidingExpiration { get; set; }
        public PathString LoginPath { get; set; }
        public PathString LogoutPath { get; set; }
        public string ReturnUrlParameter { get; set; }
        public ICookieAuthenticationProvider Provider { get; set; }
        public ISecureDataFormat<AuthenticationTicket> TicketDataFormat { get; set; }
    }

    public interface ICookieAuthenticationProvider
    {
        Task ValidateIdentity(CookieValidateIdentityContext context);
        void ResponseSignIn(CookieResponseSignInContext context);
        void ResponseSignOut(CookieResponseSignOutContext context);
        void ApplyRedirect(CookieApplyRedirectContext context);
    }

    public class CookieAuthenticationProvider : ICookieAuthenticationProvider
    {
        public CookieAuthenticationProvider()
        {
            OnValidateIdentity = context => Task.FromResult<object>(null);
            OnResponseSignIn = context => { };
            OnResponseSignOut = context => { };
            OnApplyRedirect = DefaultBehavior.ApplyRedirect;
        }

        public Func<CookieValidateIdentityContext, Task> OnValidateIdentity { get; set; }
        public Action<CookieResponseSignInContext> OnResponseSignIn { get; set; }
        public Action<CookieResponseSignOutContext> OnResponseSignOut { get; set; }
        public Action<CookieApplyRedirectContext> OnApplyRedirect { get; set; }

        public virtual Task ValidateIdentity(CookieValidateIdentityContext context) { return OnValidateIdentity.Invoke(context); }
        public virtual void ResponseSignIn(CookieResponseSignInContext context) { OnResponseSignIn.Invoke(context); }
        public virtual void ResponseSignOut(CookieResponseSignOutContext context) { OnResponseSignOut.Invoke(context); }
        public virtual void ApplyRedirect(CookieApplyRedirectContext context) { OnApplyRedirect.Invoke(context); }

        private static class DefaultBehavior
        {
            /// <summary>Ajax requests get the 401 told in an X-Responded-JSON header instead of a redirect.</summary>
            public static void ApplyRedirect(CookieApplyRedirectContext context)
            {
                if (IsAjaxRequest(context.Request))
                {
                    context.Response.Headers["X-Responded-JSON"] = "{\"status\":401,\"headers\":{\"location\":\"" + context.RedirectUri.Replace("\"", "\\\"") + "\"}}";
                }
                else
                {
                    context.Response.Redirect(context.RedirectUri);
                }
            }

            private static bool IsAjaxRequest(IOwinRequest request)
            {
                return string.Equals(request.Query["X-Requested-With"], "XMLHttpRequest", StringComparison.Ordinal)
                    || string.Equals(request.Headers["X-Requested-With"], "XMLHttpRequest", StringComparison.Ordinal);
            }
        }
    }

    public class CookieValidateIdentityContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieValidateIdentityContext(IOwinContext context, AuthenticationTicket ticket, CookieAuthenticationOptions options)
            : base(context, options)
        {
            Identity = ticket.Identity;
            Properties = ticket.Properties;
        }

        public ClaimsIdentity Identity { get; private set; }
        public AuthenticationProperties Properties { get; private set; }

        public void ReplaceIdentity(System.Security.Principal.IIdentity identity)
        {
            Identity = identity as ClaimsIdentity ?? new ClaimsIdentity(identity);
        }

        public void RejectIdentity()
        {
            Identity = null;
        }
    }

    public class CookieResponseSignInContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignInContext(IOwinContext context, CookieAuthenticationOptions options, string authenticationType,
            ClaimsIdentity identity, AuthenticationProperties properties, CookieOptions cookieOptions)
            : base(context, options)
        {
            AuthenticationType = authenticationType;
            Identity = identity;
            Properties = properties;
            CookieOptions = cookieOptions;
        }

        public string AuthenticationType { get; private set; }
        public ClaimsIdentity Identity { get; set; }
        public AuthenticationProperties Properties { get; set; }
        public CookieOptions CookieOptions { get; set; }
    }

    public class CookieResponseSignOutContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieResponseSignOutContext(IOwinContext context, CookieAuthenticationOptions options, CookieOptions cookieOptions)
            : base(context, options)
        {
            CookieOptions = cookieOptions;
        }

        public CookieOptions CookieOptions { get; set; }
    }

    public class CookieApplyRedirectContext : BaseContext<CookieAuthenticationOptions>
    {
        public CookieApplyRedirectContext(IOwinContext context, CookieAuthenticationOptions options, string redirectUri)
            : base(context, options)
        {
            RedirectUri = redirectUri;
        }

        public string RedirectUri { get; set; }
    }

    public class CookieAuthenticationMiddleware : AuthenticationMiddleware<CookieAuthenticationOptions>
    {
        public CookieAuthenticationMiddleware(OwinMiddleware next, global::Owin.IAppBuilder app, CookieAuthenticationOptions options)
            : base(next, options)
        {
            if (Options.Provider == null)
            {
                Options.Provider = new CookieAuthenticationProvider();
            }
            if (string.IsNullOrEmpty(Options.CookieName))
            {
                Options.CookieName = CookieAuthenticationDefaults.CookiePrefix + Options.AuthenticationType;
            }
            if (Options.TicketDataFormat == null)
            {
                Options.TicketDataFormat = new TicketDataFormat(global::Owin.AppBuilderDataProtectionExtensions.CreateDataProtector(app,
                    typeof(CookieAuthenticationMiddleware).FullName, Options.AuthenticationType, "v1"));
            }
        }

        protected override AuthenticationHandler<CookieAuthenticationOptions> CreateHandler()
        {
            return new CookieAuthenticationHandler();
        }
    }

    internal class CookieAuthenticationHandler : AuthenticationHandler<CookieAuthenticationOptions>
    {
        private bool _shouldRenew;
        private DateTimeOffset _renewIssuedUtc;
        private DateTimeOffset _renewExpiresUtc;

        protected override async Task<AuthenticationTicket> AuthenticateCoreAsync()
        {
            string cookie = Request.Cookies[Options.CookieName];
            if (string.IsNullOrWhiteSpace(cookie))
            {
                return null;
            }

            AuthenticationTicket ticket = Options.TicketDataFormat.Unprotect(cookie);
            if (ticket == null)
            {
                return null;
            }

            DateTimeOffset currentUtc = DateTimeOffset.UtcNow;
            DateTimeOffset? issuedUtc = ticket.Properties.IssuedUtc;
            DateTimeOffset? expiresUtc = ticket.Properties.ExpiresUtc;
            if (expiresUtc != null && expiresUtc.Value < currentUtc)
            {
                return null;
            }

            bool? allowRefresh = ticket.Properties.AllowRefresh;
            if (issuedUtc != null && expiresUtc != null && Options.SlidingExpiration && (!allowRefresh.HasValue || allowRefresh.Value))
            {
                TimeSpan timeElapsed = currentUtc.Subtract(issuedUtc.Value);
                TimeSpan timeRemaining = expiresUtc.Value.Subtract(currentUtc);
                if (timeRemaining < timeElapsed)
                {
                    _shouldRenew = true;
                    _renewIssuedUtc = currentUtc;
                    _renewExpiresUtc = currentUtc.Add(expiresUtc.Value.Subtract(issuedUtc.Value));
                }
            }

            var context = new CookieValidateIdentityContext(Context, ticket, Options);
            await Options.Provider.ValidateIdentity(context);
            if (context.Identity == null)
            {
                _shouldRenew = false;
                return null;
            }
            return new AuthenticationTicket(context.Identity, context.Properties);
        }

        protected override async Task ApplyResponseGrantAsync()
        {
            AuthenticationResponseGrant signin = LookupSignIn(Options.AuthenticationType);
            bool shouldSignin = signin != null;
            AuthenticationResponseRevoke signout = LookupSignOut(Options.AuthenticationType, Options.AuthenticationMode);
            bool shouldSignout = signout != null;

            if (!(shouldSignin || shouldSignout || _shouldRenew))
            {
                return;
            }

            AuthenticationTicket model = await AuthenticateAsync();
            var cookieOptions = new CookieOptions
            {
                Domain = Options.CookieDomain,
                HttpOnly = Options.CookieHttpOnly,
                Path = Options.CookiePath ?? "/",
                SameSite = Options.CookieSameSite,
            };
            cookieOptions.Secure = Options.CookieSecure == CookieSecureOption.SameAsRequest
                ? Request.IsSecure
                : Options.CookieSecure == CookieSecureOption.Always;

            if (shouldSignin)
            {
                var signInContext = new CookieResponseSignInContext(Context, Options, Options.AuthenticationType,
                    signin.Identity, signin.Properties ?? new AuthenticationProperties(), cookieOptions);

                DateTimeOffset issuedUtc = DateTimeOffset.UtcNow;
                if (!signInContext.Properties.IssuedUtc.HasValue)
                {
                    signInContext.Properties.IssuedUtc = issuedUtc;
                }
                if (!signInContext.Properties.ExpiresUtc.HasValue)
                {
                    signInContext.Properties.ExpiresUtc = issuedUtc.Add(Options.ExpireTimeSpan);
                }

                Options.Provider.ResponseSignIn(signInContext);

                if (signInContext.Properties.IsPersistent)
                {
                    cookieOptions.Expires = signInContext.Properties.ExpiresUtc.Value.UtcDateTime;
                }

                model = new AuthenticationTicket(signInContext.Identity, signInContext.Properties);
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(model), signInContext.CookieOptions);
            }
            else if (shouldSignout)
            {
                var signOutContext = new CookieResponseSignOutContext(Context, Options, cookieOptions);
                Options.Provider.ResponseSignOut(signOutContext);
                Response.Cookies.Delete(Options.CookieName, signOutContext.CookieOptions);
            }
            else if (_shouldRenew && model != null)
            {
                model.Properties.IssuedUtc = _renewIssuedUtc;
                model.Properties.ExpiresUtc = _renewExpiresUtc;
                if (model.Properties.IsPersistent)
                {
                    cookieOptions.Expires = _renewExpiresUtc.UtcDateTime;
                }
                Response.Cookies.Append(Options.CookieName, Options.TicketDataFormat.Protect(model), cookieOptions);
            }

            Response.Headers.Set("Cache-Control", "no-cache");
            Response.Headers.Set("Pragma", "no-cache");
            Response.Headers.Set("Expires", "-1");

            bool shouldLoginRedirect = shouldSignin && Options.LoginPath.HasValue && Request.Path == Options.LoginPath;
            bool shouldLogoutRedirect = shouldSignout && Options.LogoutPath.HasValue && Request.Path == Options.LogoutPath;
            if ((shouldLoginRedirect || shouldLogoutRedirect) && Response.StatusCode == 200)
            {
                string redirectUri = Request.Query[Options.ReturnUrlParameter];
                if (!string.IsNullOrWhiteSpace(redirectUri) && IsHostRelative(redirectUri))
                {
                    Options.Provider.ApplyRedirect(new CookieApplyRedirectContext(Context, Options, redirectUri));
                }
            }
        }

        protected override Task ApplyResponseChallengeAsync()
        {
            if (Response.StatusCode != 401 || !Options.LoginPath.HasValue)
            {
                return Task.FromResult(0);
            }

            AuthenticationResponseChallenge challenge = LookupChallenge(Options.AuthenticationType, Options.AuthenticationMode);
            if (challenge == null)
            {
                return Task.FromResult(0);
            }

            string baseUri = Request.Scheme + Uri.SchemeDelimiter + Request.Host + Request.PathBase;
            string currentUri = baseUri + Request.Path + Request.QueryString;
            string redirectUri = challenge.Properties.RedirectUri;
            if (string.IsNullOrEmpty(redirectUri))
            {
                redirectUri = currentUri;
            }
            string loginUri = baseUri + Options.LoginPath + new QueryString(Options.ReturnUrlParameter, redirectUri);
            Options.Provider.ApplyRedirect(new CookieApplyRedirectContext(Context, Options, loginUri));
            return Task.FromResult(0);
        }

        private static bool IsHostRelative(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            if (path.Length == 1) return path[0] == '/';
            return path[0] == '/' && path[1] != '/' && path[1] != '\\';
        }
    }
}

namespace Owin
{
    public static class CookieAuthenticationExtensions
    {
        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options)
        {
            return app.UseCookieAuthentication(options, PipelineStage.Authenticate);
        }

        public static IAppBuilder UseCookieAuthentication(this IAppBuilder app, CookieAuthenticationOptions options, PipelineStage stage)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Use(typeof(CookieAuthenticationMiddleware), app, options);
            app.UseStageMarker(stage);
            return app;
        }
    }
}
