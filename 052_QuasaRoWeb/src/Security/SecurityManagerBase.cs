using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.Security;
using Owin;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// What the security managers share. SecurityManagerFactory makes the manager the client
    /// security manager too, so user and role identities are answered by the client security
    /// manager that was in place before it (or from the principal's claims when there was none).
    /// </summary>
    public abstract class SecurityManagerBase : ISecurityManager
    {
        private readonly IClientSecurityManager _clientSecurityManager;

        protected SecurityManagerBase()
        {
            var current = ClientSecurityManagerFactory.Instance?.ClientSecurityManager;
            // A manager made by an earlier Configure hands on the one it answered with.
            var previous = current as SecurityManagerBase;
            _clientSecurityManager = previous != null ? previous._clientSecurityManager : current;
        }

        public abstract void Initialize(ISecurityManagerConfiguration configuration);

        public abstract void ConfigureAuth(IAppBuilder app);

        /// <summary>
        /// Signs the current user out of every authentication type and sends the browser to
        /// RedirectUri when one is given.
        /// </summary>
        public virtual void SignOut(SignOutRequest request)
        {
            var httpContext = request?.HttpContext ?? new HttpContextWrapper(HttpContext.Current);
            var authentication = httpContext.GetOwinContext().Authentication;
            authentication.SignOut();
            if (!string.IsNullOrEmpty(request?.RedirectUri))
            {
                httpContext.Response.Redirect(request.RedirectUri, false);
            }
        }

        public virtual IEnumerable<string> GetRoleIdentities(IPrincipal principal)
        {
            if (_clientSecurityManager != null)
            {
                return _clientSecurityManager.GetRoleIdentities(principal);
            }

            return principal?.GetClaims().Where(c => c.Type == ClaimTypes.Role).Select(c => c.Value).Distinct().ToList()
                   ?? new List<string>();
        }

        public virtual string GetUserIdentity(IPrincipal principal)
        {
            if (_clientSecurityManager != null)
            {
                return _clientSecurityManager.GetUserIdentity(principal);
            }

            if (principal?.Identity == null)
            {
                return null;
            }

            return principal.GetNameIdentifier() ?? principal.Identity.Name;
        }
    }
}
