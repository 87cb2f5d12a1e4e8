/*
 * Serializable OAuth authorization record holding the client, redirect URI, PIN code and claims,
 * with a copy constructor that clones each claim.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class OAuthAuthorizationToken
    {
        public string ClientId { get; set; }

        public string RedirectUri { get; set; }

        public string PinCode { get; set; }

        public IList<ClaimInfo> Claims { get; set; }

        public OAuthAuthorizationToken()
        {
        }

        public OAuthAuthorizationToken(OAuthAuthorizationToken oAuthAuthorizationToken)
        {
            // A null source leaves all properties null, including Claims.
            if (oAuthAuthorizationToken == null)
            {
                return;
            }
            ClientId = oAuthAuthorizationToken.ClientId;
            RedirectUri = oAuthAuthorizationToken.RedirectUri;
            PinCode = oAuthAuthorizationToken.PinCode;
            // The copy always gets its own list, which is empty when the source has no claims;
            // each claim is cloned through ClaimInfo's copy constructor.
            Claims = new List<ClaimInfo>();
            if (!(oAuthAuthorizationToken.Claims?.Count > 0))
            {
                return;
            }
            foreach (var claim in oAuthAuthorizationToken.Claims)
            {
                Claims.Add(new ClaimInfo(claim));
            }
        }
    }
}
