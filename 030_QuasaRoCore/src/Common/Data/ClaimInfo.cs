/*
 * A serializable pair of claim type and value, with extensions that convert to and from
 * System.Security.Claims.Claim and look up a value by type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class ClaimInfo
    {
        public string Type { get; set; }

        public string Value { get; set; }

        public ClaimInfo()
        {
        }

        public ClaimInfo(string type, string value)
        {
            Type = type;
            Value = value;
        }

        /// <summary>
        /// A null source leaves Type and Value null.
        /// </summary>
        public ClaimInfo(ClaimInfo claimInfo)
        {
            if (claimInfo == null)
            {
                return;
            }

            Type = claimInfo.Type;
            Value = claimInfo.Value;
        }
    }

    public static class ClaimInfoExtensions
    {
        /// <summary>
        /// Only Type and Value are copied; the other Claim data is not carried over.
        /// </summary>
        public static IList<ClaimInfo> ToClaimInfo(this IEnumerable<Claim> claims)
        {
            return claims.Select(c => new ClaimInfo
            {
                Type = c.Type,
                Value = c.Value
            }).ToList();
        }

        /// <summary>
        /// The Claim constructor throws ArgumentNullException when an entry has a null Type or
        /// Value.
        /// </summary>
        public static IList<Claim> ToClaim(this IEnumerable<ClaimInfo> claimInfos)
        {
            return claimInfos.Select(c => new Claim(c.Type, c.Value)).ToList();
        }

        /// <summary>
        /// Matches the type ignoring case and returns the first match's value. Returns null when
        /// the list is null or has no match.
        /// </summary>
        public static string GetValue(this IEnumerable<ClaimInfo> claimInfos, string claimType)
        {
            if (claimInfos == null)
            {
                return null;
            }

            return claimInfos.FirstOrDefault(c => string.Equals(c.Type, claimType, StringComparison.OrdinalIgnoreCase))?.Value;
        }
    }
}
