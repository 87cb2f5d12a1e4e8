/*
 * Builds a User whose Identities are rewritten as prefixed identifiers. Create first normalizes
 * the principal: forms and generic identities become claims principals with roles from the client
 * security manager, and authenticated Windows identities keep their role claims, while the two
 * internal principals pass through unchanged. The private constructor then grants Administrator to
 * internal and host-management principals, or rebuilds Identities from the principal's claims when
 * a client is impersonated, or from the client security manager otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Security.Principal;
using System.Web.Security;
using QuasaRo.Common.Data;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Common.Security
{
    public class CoreUser : User
    {
        /// <summary>
        /// Used only to record group SIDs that could not be translated.
        /// </summary>
        private static readonly ILog Log = LogManager.GetLogger(typeof(CoreUser));

        /// <summary>
        /// Set only on the path past the administrator checks; it remains null when the constructor
        /// returns early.
        /// </summary>
        public string ImpersonatingClient { get; }

        private CoreUser(IPrincipal principal, string identityPrefix)
            : base(principal)
        {
            // These principals get Administrator and return before any prefixing, so Identities
            // stays as the base constructor built it.
            if (principal is QuasaRoCorePrincipal || principal is QuasaRoSdkPrincipal)
            {
                GlobalRoles = GlobalRoles.Administrator;
                return;
            }

            if (IsHostManagement)
            {
                GlobalRoles = GlobalRoles.Administrator;
                return;
            }

            ImpersonatingClient = ClaimsUtil.GetImpersonatingClient(principal);
            if (!string.IsNullOrEmpty(ImpersonatingClient))
            {
                // Candidates are gathered in a separate list because the loop over Identities must
                // run before Identities is cleared.
                var roles = new UniqueList<string>(true);
                if (!string.IsNullOrWhiteSpace(Username))
                    roles.Add(Username);
                if (!string.IsNullOrWhiteSpace(NameIdentifier))
                    roles.Add(NameIdentifier);
                if (Roles != null && Roles.Count > 0)
                    roles.AddRange(Roles);
                foreach (var i in Identities)
                    roles.Add(i);
                foreach (var claim in ClaimsUtil.GetClaims(Principal, false))
                {
                    switch (claim.Type)
                    {
                        case ClaimTypes.NameIdentifier:
                        case "http://schemas.microsoft.com/identity/claims/objectidentifier":
                        case ClaimTypes.Upn:
                        case ClaimTypes.Role:
                        case "http://schemas.xmlsoap.org/claims/Group":
                        case "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups":
                            roles.Add(claim.Value);
                            break;
                        // Both the raw SID and, when it resolves, the NT account name are added; a
                        // SID that fails to parse or map is logged at debug level and only the SID
                        // remains.
                        case "http://schemas.microsoft.com/ws/2008/06/identity/claims/groupsid":
                            roles.Add(claim.Value);
                            try
                            {
                                //  Translate group SID to NT account name as well
                                var groupName = new System.Security.Principal.SecurityIdentifier(claim.Value).Translate(typeof(System.Security.Principal.NTAccount)).ToString();
                                roles.Add(groupName);
                            }
                            catch (Exception ex)
                            {
                                Log.Debug($"Failed to translate groupSid claim {claim.Value}", ex);
                            }
                            break;
                    }
                }

                // Replaces the old entries with the prefixed ones; a null prefix adds nothing,
                // since concatenation treats null as empty.
                Identities.Clear();
                foreach (var role in roles)
                    AddIdentity(identityPrefix, role);
            }
            else
            {
                Identities.Clear();

                var identity = ClientSecurityManagerFactory.Instance.ClientSecurityManager.GetUserIdentity(Principal);

                if (QuasaRoCommonConfigUtil.Options.LegacyUsernameIsValidIdentifier)
                {
                    var legacyName = Principal.Identity.Name;
                    // string.Equals is ordinal here, so names differing only in case are both
                    // added.
                    if (!string.Equals(identity, legacyName))
                    {
                        AddIdentity(identityPrefix, legacyName);
                    }
                }
                
                AddIdentity(identityPrefix, identity);

                foreach (var role in ClientSecurityManagerFactory.Instance.ClientSecurityManager.GetRoleIdentities(Principal))
                {
                    AddIdentity(identityPrefix, role);
                }
            }
        }

        private void AddIdentity(string prefix, string identity)
        {
            Identities.Add(prefix + identity);
        }

        /// <summary>
        /// principal must not be null, since its Identity is read right after the first type check.
        /// </summary>
        public static CoreUser Create(IPrincipal principal, string identityPrefix)
        {
            if (principal is QuasaRoCorePrincipal || principal is QuasaRoSdkPrincipal)
            {
                return new CoreUser(principal, identityPrefix);
            }

            // Roles are read from the original principal before it is replaced by a claims
            // principal with the same name and authentication type.
            var forms = principal.Identity as FormsIdentity;
            if (forms != null)
            {
                var roles = ClientSecurityManagerFactory.Instance.ClientSecurityManager.GetRoleIdentities(principal).ToArray();
                principal = ClaimsUtil.CreatePrincipal(forms.AuthenticationType, forms.Name, roles);
            }
            else
            {
                var generic = principal.Identity as GenericIdentity;
                if (generic != null)
                {
                    var roles = ClientSecurityManagerFactory.Instance.ClientSecurityManager.GetRoleIdentities(principal).ToArray();
                    principal = ClaimsUtil.CreatePrincipal(generic.AuthenticationType, generic.Name, roles);
                }
                else
                {
                    // An unauthenticated Windows identity, or any other identity type, leaves the
                    // principal unchanged.
                    var windows = principal.Identity as System.Security.Principal.WindowsIdentity;
                    if (windows != null && windows.IsAuthenticated)
                    {
                        var roles = ClaimsUtil
                            .GetClaims(windows)
                            .Where(c => c.Type == ClaimTypes.Role)
                            .Select(c => c.Value)
                            .ToList();
                        principal = ClaimsUtil.CreatePrincipal(windows.AuthenticationType, windows.Name, roles);
                    }
                }
            }
            return new CoreUser(principal, identityPrefix);
        }

        /// <summary>
        /// Wraps an existing User through the base constructor; no identity rebuilding happens
        /// here.
        /// </summary>
        public CoreUser(User user)
            : base(user)
        {
        }
    }
}
