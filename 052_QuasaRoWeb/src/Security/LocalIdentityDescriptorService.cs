using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using QuasaRo.Common.Security;
using QuasaRo.Web.Security.Identity;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// Finds the local users, local roles and virtual groups whose name matches a search text
    /// ("ann*" starts with ...); a user comes as its name identifier claim, a role as its role claim.
    /// </summary>
    public class LocalIdentityDescriptorService : IIdentityDescriptorService
    {
        private const int PageSize = 500;
        private readonly ILocalUserManager _userManager;
        private readonly ILocalRoleManager _roleManager;

        public LocalIdentityDescriptorService(ILocalUserManager userManager, ILocalRoleManager roleManager)
        {
            _userManager = userManager;
            _roleManager = roleManager;
        }

        public async Task<IList<IClaimDescriptor>> FindIdentitiesAsync(string searchString, int maxHits)
        {
            var result = new List<IClaimDescriptor>();
            if (string.IsNullOrWhiteSpace(searchString))
            {
                return result;
            }

            var search = new SearchString(searchString);
            result.AddRange(await VirtualGroupHelper.FindIdentitiesAsync(search, maxHits));

            result.AddRange((await _roleManager.GetAllRolesAsync())
                .Where(search.Filter<ILocalRole>(r => r.Name ?? r.Id))
                .Select(r => new VirtualGroup { ClaimType = ClaimTypes.Role, ClaimValue = r.Name ?? r.Id, DisplayName = r.Name ?? r.Id }));

            for (int page = 0; result.Count < maxHits; page++)
            {
                var users = await _userManager.GetAllUsersAsync(page, PageSize);
                result.AddRange(users.Items
                    .Where(search.Filter<ILocalUser>(u => u.UserName))
                    .Select(u => new VirtualGroup { ClaimType = ClaimTypes.NameIdentifier, ClaimValue = u.Id, DisplayName = u.UserName }));
                if ((page + 1) * PageSize >= users.Count)
                {
                    break;
                }
            }

            return result.Take(maxHits).ToList();
        }

        public void Dispose()
        {
        }
    }
}
