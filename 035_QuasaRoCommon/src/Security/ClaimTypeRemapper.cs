using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// Renames claim types: a claim whose type is a key of <see cref="Mappings"/> gets the mapped
    /// type, other claims pass unchanged.
    /// </summary>
    public class ClaimTypeRemapper
    {
        public IDictionary<string, string> Mappings { get; } = new Dictionary<string, string>();

        public IEnumerable<Claim> Remap(IEnumerable<Claim> claims)
        {
            return claims.Select(c => Mappings.TryGetValue(c.Type, out var type)
                                          ? new Claim(type, c.Value, c.ValueType, c.Issuer, c.OriginalIssuer)
                                          : c);
        }
    }
}
