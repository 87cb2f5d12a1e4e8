using System.Security.Claims;
using System.Web.Security;
using QuasaRo.Common.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    /// <summary>
    /// Describes a membership user by the claim the membership sign-in gives it: the name
    /// identifier, which is the provider's user key (or the user name when there is none).
    /// </summary>
    public class MembershipIdentityService
    {
        public IClaimDescriptor GetDescriptor(MembershipProvider provider, MembershipUser user)
        {
            return new IdentityDescriptor
            {
                ClaimType = ClaimTypes.NameIdentifier,
                ClaimValue = user.ProviderUserKey?.ToString() ?? user.UserName,
                DisplayName = user.UserName
            };
        }
    }
}
