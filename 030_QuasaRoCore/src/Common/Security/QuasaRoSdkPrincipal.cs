/*
 * A single SDK principal with bearer authentication, built once in the static constructor; the
 * private constructor keeps Default the only instance.
 */
using System.Security.Claims;

namespace QuasaRo.Core.Common.Security
{
    public class QuasaRoSdkPrincipal : ClaimsPrincipal
    {
        public static QuasaRoSdkPrincipal Default { get; }

        static QuasaRoSdkPrincipal()
        {
            var id = new ClaimsIdentity("bearer");
            // id.NameClaimType is the standard name claim type, so Identity.Name returns this
            // value.
            id.AddClaim(new Claim(id.NameClaimType, "iv4sdk"));
            id.AddClaim(new Claim("http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", "true"));
            Default = new QuasaRoSdkPrincipal(id);
        }

        private QuasaRoSdkPrincipal(ClaimsIdentity identity) : base(identity)
        {
        }
    }
}
