using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// Claims of principals and identities. Every method accepts null and then gives no claims or
    /// a null value.
    /// </summary>
    public static class ClaimsUtil
    {
        /// <summary>
        /// The claim the OAuth server adds to an impersonated identity: the id of the client that
        /// acts for the user.
        /// </summary>
        public const string ImpersonatingClientClaimType = "http://schemas.quasaro.se/ws/2016/identity/claims/impersonatingclient";

        /// <summary>
        /// The claims of the principal's identity, or with allIdentities the claims of every
        /// identity of the principal.
        /// </summary>
        public static IEnumerable<Claim> GetClaims(this IPrincipal principal, bool allIdentities = false)
        {
            if (principal == null)
                return Enumerable.Empty<Claim>();
            if (allIdentities && principal is ClaimsPrincipal claimsPrincipal)
                return claimsPrincipal.Claims;
            return GetClaims(principal.Identity);
        }

        public static IEnumerable<Claim> GetClaims(this IIdentity identity)
        {
            return (identity as ClaimsIdentity)?.Claims ?? Enumerable.Empty<Claim>();
        }

        /// <summary>
        /// The value of the first claim of the type, or null.
        /// </summary>
        public static string GetClaimValue(this IEnumerable<Claim> claims, string claimType)
        {
            return claims?.FirstOrDefault(c => c.Type == claimType)?.Value;
        }

        public static string GetClaimValue(this IPrincipal principal, string claimType)
        {
            return principal.GetClaims(true).GetClaimValue(claimType);
        }

        public static string GetNameIdentifier(this IPrincipal principal)
        {
            return principal.GetClaimValue(ClaimTypes.NameIdentifier);
        }

        /// <summary>
        /// The value of the identity's name claim (its NameClaimType), or null.
        /// </summary>
        public static string GetName(this ClaimsIdentity identity)
        {
            return identity?.FindFirst(identity.NameClaimType)?.Value;
        }

        public static string GetImpersonatingClient(IPrincipal principal)
        {
            return principal.GetClaimValue(ImpersonatingClientClaimType);
        }

        /// <summary>
        /// An authenticated principal with a name claim and one role claim per role.
        /// </summary>
        public static ClaimsPrincipal CreatePrincipal(string authenticationType, string name, IEnumerable<string> roles)
        {
            var identity = new ClaimsIdentity(authenticationType);
            identity.AddClaim(new Claim(identity.NameClaimType, name));
            foreach (var role in roles ?? Enumerable.Empty<string>())
                identity.AddClaim(new Claim(identity.RoleClaimType, role));
            return new ClaimsPrincipal(identity);
        }
    }
}
