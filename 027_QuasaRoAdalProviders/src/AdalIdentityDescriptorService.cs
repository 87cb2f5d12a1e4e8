using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Common.Security;
using QuasaRo.Web.Security;
using QuasaRo.Web.Security.Identity;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// Finds users, groups and app roles of the tenant, and the virtual groups, by display name;
    /// each comes as the claim that identifies it in a signed-in principal.
    /// </summary>
    internal class AdalIdentityDescriptorService : IIdentityDescriptorService
    {
        private const string ObjectIdentifierClaimType = "http://schemas.microsoft.com/identity/claims/objectidentifier";
        private const string GroupsClaimType = "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups";
        private readonly IAdalClient _client;

        public AdalIdentityDescriptorService(IAdalClient client)
        {
            _client = client;
        }

        public async Task<IList<IClaimDescriptor>> FindIdentitiesAsync(string searchString, int maxHits)
        {
            var result = new List<IClaimDescriptor>();
            if (string.IsNullOrWhiteSpace(searchString))
            {
                return result;
            }

            result.AddRange(await VirtualGroupHelper.FindIdentitiesAsync(new SearchString(searchString), maxHits));
            result.AddRange((await _client.FindMatchingUsersAsync(searchString)).Select(u => new VirtualGroup { ClaimType = ObjectIdentifierClaimType, ClaimValue = u.Id, DisplayName = u.DisplayName }));
            result.AddRange((await _client.FindMatchingGroupsAsync(searchString)).Select(g => new VirtualGroup { ClaimType = GroupsClaimType, ClaimValue = g.Id, DisplayName = g.DisplayName }));
            result.AddRange((await _client.FindMatchingAppRolesAsync(searchString)).Select(r => new VirtualGroup { ClaimType = ClaimTypes.Role, ClaimValue = r.Value, DisplayName = r.DisplayName }));
            return result.Take(maxHits).ToList();
        }

        public void Dispose()
        {
        }
    }
}
