/*
 * Turns global-role and vault-access rows into in-memory lookups and works out which roles a user
 * holds by combining, with bitwise OR, every entry matched by the user's claims and identities.
 * Rows with a ClaimType go into a claim-type then claim-value index, and rows without one go into
 * an identity index keyed by ClaimValue. Each Reset overload rebuilds its own pair of indexes and
 * the constructor runs both, so lookups reflect only the latest lists passed in.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core
{
    public class GlobalRoleHelper
    {
        /// <summary>
        /// ClaimType -> ClaimValue -> GlobalRoles
        /// A dictionary containing claims and their associated global roles
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, GlobalRoles>> _index = new Dictionary<string, IDictionary<string, GlobalRoles>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ClaimValue -> GlobalRoles
        /// A dictionary containing identities and their associated global roles
        /// </summary>
        private readonly IDictionary<string, GlobalRoles> _identityIndex = new Dictionary<string, GlobalRoles>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// ClaimType -> ClaimValue -> VaultRoles
        /// A dictionary containing claims and their associated vault access roles
        /// </summary>
        private readonly IDictionary<string, IDictionary<string, IDictionary<int, VaultRoles>>> _vaultAccessIndex = new Dictionary<string, IDictionary<string, IDictionary<int, VaultRoles>>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Identity -> VaultId -> VaultRoles
        /// A dictionary containing identities and their associated vault access roles
        /// </summary>
        private readonly Dictionary<string, IDictionary<int, VaultRoles>> _vaultAccessIdentityIndex = new Dictionary<string, IDictionary<int, VaultRoles>>(StringComparer.OrdinalIgnoreCase);

        public GlobalRoleHelper(IList<DbGlobalRoleIdentity> globalRoleIdentities, IList<DbVaultAccess> vaultAccess)
        {
            Reset(globalRoleIdentities);
            Reset(vaultAccess);
        }

        /// <summary>
        /// Clears both global-role indexes first, so a null or empty list leaves no roles. A
        /// duplicate ClaimValue within one claim type, or a repeated identity, throws from
        /// ToDictionary or Add and leaves the indexes partly filled.
        /// </summary>
        public void Reset(IList<DbGlobalRoleIdentity> list)
        {
            _index.Clear();
            _identityIndex.Clear();

            if (list == null || list.Count <= 0)
                return;

            // Claim types are grouped with exact case but _index ignores case, so rows whose types
            // differ only in case throw on the second Add. The inner dictionaries use the default
            // comparer, so claim values here match with exact case.
            foreach (var g in list
                .Where(g => !string.IsNullOrEmpty(g.ClaimType))
                .GroupBy(g => g.ClaimType, g => g))
            {
                _index.Add(g.Key, g.ToDictionary(k2 => k2.ClaimValue, k2 => (GlobalRoles)k2.GlobalRoleId));
            }

            foreach (var g in list
                .Where(g => string.IsNullOrEmpty(g.ClaimType)))
            {
                _identityIndex.Add(g.ClaimValue, (GlobalRoles)g.GlobalRoleId);
            }
        }

        /// <summary>
        /// Rows whose Role is None are skipped in both indexes. Claim types and values are
        /// lowercased before grouping, so case variants merge into one entry. A vault that appears
        /// twice under the same claim or identity throws from ToDictionary.
        /// </summary>
        public void Reset(IList<DbVaultAccess> list)
        {
            _vaultAccessIndex.Clear();
            _vaultAccessIdentityIndex.Clear();

            if (list == null || list.Count <= 0)
                return;

            foreach (var g1 in list
                .Where(g => !string.IsNullOrEmpty(g.ClaimType) && g.Role != VaultRoles.None)
                .GroupBy(g => g.ClaimType.ToLowerInvariant(), g => g))
            {
                var vaultAccessForClaimType = new Dictionary<string, IDictionary<int, VaultRoles>>(StringComparer.OrdinalIgnoreCase);

                foreach (var g2 in g1
                    .GroupBy(g => g.ClaimValue.ToLowerInvariant(), g => g))
                {
                    var vaultAccessForClaimValue = g2.ToDictionary(k3 => k3.VaultId, k3 => (VaultRoles)k3.VaultRoleId);
                    vaultAccessForClaimType.Add(g2.Key, vaultAccessForClaimValue);
                }

                _vaultAccessIndex.Add(g1.Key, vaultAccessForClaimType);
            }

            foreach (var g in list
                .Where(g => string.IsNullOrEmpty(g.ClaimType) && g.Role != VaultRoles.None)
                .GroupBy(g => g.ClaimValue.ToLowerInvariant(), g => g))
            {
                var vaultAccessForIdentity = g.ToDictionary(k3 => k3.VaultId, k3 => (VaultRoles)k3.VaultRoleId);
                _vaultAccessIdentityIndex.Add(g.Key, vaultAccessForIdentity);
            }
        }

        public GlobalRoles GetRolesForUser(IUser user)
        {
            if (user == null)
                return GlobalRoles.None;

            var role = GlobalRoles.None;

            // Example: a claim granting A and an identity granting B give A | B, and no match
            // leaves None.
            IterateUserClaimsAndIdentities(user, _index, _identityIndex, a =>
            {
                role = role | a;
            });

            return role;
        }

        /// <summary>
        /// Only the given vault's entry from each matched set contributes, and sets without that
        /// vault are ignored.
        /// </summary>
        public VaultRoles GetVaultRolesForUser(IUser user, int vaultId)
        {
            var role = VaultRoles.None;

            if (user == null)
                return role;

            IterateUserClaimsAndIdentities(user, _vaultAccessIndex, _vaultAccessIdentityIndex, va =>
            {
                if (va != null && va.ContainsKey(vaultId))
                {
                    role = role | va[vaultId];
                }
            });

            return role;
        }

        /// <summary>
        /// Builds a map from vault ID to the combined role across all matched sets. It holds only
        /// vaults with at least one qualifying entry, and a null user gives an empty map.
        /// </summary>
        public IDictionary<int, VaultRoles> GetVaultRolesForUser(IUser user, VaultRoles minimumRole = VaultRoles.View)
        {
            var dict = new Dictionary<int, VaultRoles>();

            if (user == null)
                return dict;

            IterateUserClaimsAndIdentities(user, _vaultAccessIndex, _vaultAccessIdentityIndex, va =>
            {
                if (va == null || va.Count <= 0)
                    return;

                foreach (var kvp in va)
                {
                    // The minimum is tested on each entry before combining, by the enum's numeric
                    // order. An entry below minimumRole adds nothing to its vault, even when
                    // another entry for the same vault qualifies.
                    if (kvp.Value >= minimumRole)
                    {
                        if (dict.ContainsKey(kvp.Key))
                        {
                            dict[kvp.Key] = dict[kvp.Key] | kvp.Value;
                        }
                        else
                        {
                            dict.Add(kvp.Key, kvp.Value);
                        }
                    }
                }
            });

            return dict;
        }

        /// <summary>
        /// Calls action once for each matching entry: first for every claim whose type and value
        /// are both found in index, then for every identity found in identityIndex. Null or empty
        /// claim and identity collections are skipped. A user matching several entries triggers
        /// several calls, and callers fold them with OR, so the order doesn't change the result.
        /// </summary>
        private void IterateUserClaimsAndIdentities<T>(IUser user, IDictionary<string, IDictionary<string, T>> index, IDictionary<string, T> identityIndex, Action<T> action)
        {
            if (user.Claims?.Count > 0)
            {
                foreach (var claim in user.Claims)
                {
                    if (index.ContainsKey(claim.Type))
                    {
                        var dict = index[claim.Type];

                        if (dict.ContainsKey(claim.Value))
                        {
                            var grs = dict[claim.Value];

                            action.Invoke(grs);
                        }
                    }
                }
            }

            // Get groups from identities
            if (!(user.Identities?.Count > 0)) return;

            foreach (var identity in user.Identities)
            {
                if (!identityIndex.ContainsKey(identity)) continue;

                var grs = identityIndex[identity];

                action.Invoke(grs);
            }
        }
    }
}
