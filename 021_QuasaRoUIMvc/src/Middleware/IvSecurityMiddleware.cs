using System;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Security;
using Microsoft.Owin;
using Owin;

namespace QuasaRo.UI.Mvc.Middleware
{
    public static class IvSecurityMiddlewareExtensions
    {
        /// <summary>
        /// Makes the request's signed-in principal the current user (IvSecurity.CurrentUser), with
        /// identities prefixed by <paramref name="identityPrefix"/> and its global roles.
        /// </summary>
        public static void UseIvSecurity(this IAppBuilder app, string identityPrefix)
        {
            app.Use(typeof(IvSecurityMiddleware), identityPrefix);
        }
    }

    public class IvSecurityMiddleware : OwinMiddleware
    {
        public const string IsApprovedClaimType = "http://schemas.quasaro.se/ws/2016/identity/claims/isApproved";

        private readonly string _identityPrefix;

        public IvSecurityMiddleware(OwinMiddleware next, string identityPrefix) : base(next)
        {
            _identityPrefix = identityPrefix;
        }

        public override async Task Invoke(IOwinContext context)
        {
            var principal = context.Request.User ?? System.Web.HttpContext.Current?.User;
            if (principal?.Identity != null && principal.Identity.IsAuthenticated)
            {
                var user = CoreUser.Create(principal, _identityPrefix);
                user.IsApproved = user.IsHostManagement ||
                                  (principal as ClaimsPrincipal)?.HasClaim(c => c.Type == IsApprovedClaimType &&
                                      string.Equals(c.Value, "true", StringComparison.OrdinalIgnoreCase)) == true;
                IvSecurity.CurrentUser = user;
                // Read after the user is set: the service takes the current user from IvSecurity.
                user.GlobalRoles = IVObjectFactory.GetInstance<IGlobalRoleIdentityService>().GetRolesForCurrentUser();
            }

            await Next.Invoke(context);
        }
    }
}
