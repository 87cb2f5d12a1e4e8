/*
 * Works out the identifiers of a principal. GetUserIdentity picks one user identifier from a fixed
 * fallback chain of claims and providers. GetRoleIdentities returns the role-like identifiers.
 * These are gathered from the principal's role, group and object-identifier claims, from group
 * SIDs translated to account names, and from the roles cache when Roles is enabled. In legacy mode
 * the plain identity name can come first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Security;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Security;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Web.Security
{
    public class DefaultClientSecurityManager : IClientSecurityManager
    {
        private readonly IRolesCache _rolesCache;
        private readonly ILogger<DefaultClientSecurityManager>? _logger;

        public DefaultClientSecurityManager(IRolesCache rolesCache, ILogger<DefaultClientSecurityManager>? logger)
        {
            _rolesCache = rolesCache;
            _logger = logger;
        }

        /// <summary>
        /// This is an iterator, so nothing, not even the null check, runs until the result is
        /// enumerated.
        /// </summary>
        public IEnumerable<string> GetRoleIdentities(IPrincipal principal)
        {
            if (principal == null)
            {
                yield break;
            }

            IList<string> roleIdentityList = GetRoleIdentityList(principal);

            // When the legacy option is on and the chosen user identity differs from
            // Identity.Name, the raw name is also returned, ahead of the roles.
            if (QuasaRoCommonConfigUtil.Options.LegacyUsernameIsValidIdentifier && !string.Equals(GetUserIdentity(principal), principal.Identity.Name))
            {
                // include this old method
                yield return principal.Identity.Name;
            }

            foreach (string roleIdentity in roleIdentityList)
            {
                yield return roleIdentity;
            }
        }

        private IList<string> GetRoleIdentityList(IPrincipal principal)
        {
            // Built with a current-culture, case-insensitive comparer, so role names are compared
            // without regard to case.
            var list = new UniqueList<string>(StringComparer.CurrentCultureIgnoreCase, true, 16);

            foreach (var claim in principal.GetClaims())
            {
                switch (claim.Type)
                {
                    case ClaimTypes.Role:
                    case "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups":
                    case "http://schemas.microsoft.com/identity/claims/objectidentifier":
                        list.Add(claim.Value);
                        break;
                    case ClaimTypes.GroupSid:
                        if (claim.Type == ClaimTypes.GroupSid)
                        {
                            try
                            {
                                // Translates a SID into its account name, for example
                                // "DOMAIN\Group". If translation fails, the claim is logged and
                                // skipped.
                                var groupAccountName = new SecurityIdentifier(claim.Value).Translate(typeof(NTAccount)).ToString();
                                list.Add(groupAccountName);
                            } catch (Exception ex)
                            {
                                _logger?.LogDebug("Failed to translate groupSid claim " + claim.Value, ex);
                            }
                        }
                        break;
                }
            }

            // Roles from the cache are added after the claims, and only when role management is
            // enabled and an identity exists.
            if (Roles.Enabled && principal.Identity != null)
            {
                string[] roles = _rolesCache.GetRolesForUser(principal.Identity.Name);

                if (roles != null && roles.Length > 0)
                {
                    foreach (string role in roles)
                    {
                        list.Add(role);
                    }
                }
            }
            return list;
        }

        public string GetUserIdentity(IPrincipal principal)
        {
            if (principal?.Identity == null)
            {
                return null;
            }

            // Tries the sources in order: the name-identifier claim, the UPN claim, the
            // ClaimsIdentity name, the membership user key, and then the plain Identity.Name. The
            // first non-null value wins.
            return
                principal.GetNameIdentifier() ??
                principal.GetClaimValue("http://schemas.xmlsoap.org/ws/2005/05/identity/claims/upn") ??
                (principal.Identity as ClaimsIdentity).GetName() ?? // might return from NameClaimType
                GetMembershipProviderUserKey() ??
                principal.Identity.Name;
        }

        private string GetMembershipProviderUserKey()
        {
            try
            {
                if (Membership.Provider == null)
                {
                    return null;
                }

                // Membership.GetUser takes no username, so it looks up the current request's user,
                // not necessarily the principal passed to GetUserIdentity.
                var membershipUser = Membership.GetUser();
                return membershipUser?.ProviderUserKey?.ToString();
            } catch (Exception ex)
            {
                // Any failure is logged as a warning and gives null, which moves the chain on to
                // Identity.Name.
                _logger?.LogWarning(ex, "Cannot get membership user key");
                return null;
            }
        }

    }
}
