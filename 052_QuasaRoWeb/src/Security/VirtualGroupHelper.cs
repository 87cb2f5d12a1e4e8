/*
 * Keeps a static list of virtual groups, each defined by a claim type and value, and searches it
 * by display name. The list starts with an "Everyone" group matching the isApproved claim that
 * MembershipLocalUserManager adds for approved users; RegisterVirtualGroup appends further groups
 * unless the same claim is already present.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using QuasaRo.Common.Security;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Web.Security.Identity;

namespace QuasaRo.Web.Security
{
  public static class VirtualGroupHelper
  {
    // ReSharper disable once InconsistentNaming
    private static readonly ILog Log = LogManager.GetLogger(typeof(VirtualGroupHelper));

    private static readonly IList<VirtualGroup> VirtualGroups = new List<VirtualGroup>
    {
      new VirtualGroup
      {
        ClaimType = "http://schemas.quasaro.se/ws/2016/identity/claims/isApproved", ClaimValue = "true", DisplayName = "Everyone",
      }
    };


    public static Task<IList<IClaimDescriptor>> FindIdentitiesAsync(SearchString searchString, int maxHits, CultureInfo culture = null)
    {
      if (searchString == null)
      {
        return null;
      }

      // Filtering uses the display name translated for the given culture, and results are capped
      // at maxHits in list order.
      return Task.FromResult((IList<IClaimDescriptor>)VirtualGroups
        .Where(searchString.Filter<VirtualGroup>(i => i.TranslateDisplayName(culture)))
        .Take(maxHits)
        .Cast<IClaimDescriptor>()
        .ToList());
    }

    public static void RegisterVirtualGroup(string claimType, string claimValue, string displayName)
    {
      // Duplicates compare claim type case-insensitively but claim value case-sensitively, so
      // "Role":"Admin" and "role":"admin" are both kept.
      if (VirtualGroups.Any(v => string.Equals(v.ClaimType, claimType, StringComparison.OrdinalIgnoreCase) && string.Equals(v.ClaimValue, claimValue, StringComparison.Ordinal)))
      {
        Log.Warn("Cannot register duplicate virtual group. " + claimType + ":" + claimValue);
        return;
      }

      VirtualGroups.Add(new VirtualGroup
      {
        ClaimType = claimType,
        ClaimValue = claimValue,
        DisplayName = displayName,
      });
    }
  }

  public class VirtualGroup : IClaimDescriptor
  {
    public string ClaimType { get; set; }
    public string ClaimValue { get; set; }
    public string DisplayName { get; set; }
  }
}
