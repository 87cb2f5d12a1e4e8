/*
 * Handles deleting, saving, finding and reporting on vaults, and checks the caller's per-vault
 * role before each of these operations. GetVaultAccessForUser is the central check: global
 * administrators get FullControl, and other users get the roles the global role helper reports.
 * When a CoreUser is impersonating a client who is not an administrator, the result is narrowed
 * with a bitwise AND against that client's roles. GetVaultRolesForUser and GetVaultsForUser apply
 * the same narrowing across many vaults. Writes run inside a CoreTransactionScope, so the
 * repository calls in one operation are completed together.
 */
using QuasaRo.Core.Common.Logging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Transactions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Service
{
	// ReSharper disable once InconsistentNaming
	internal class VaultService : ServiceBase, IInnerVaultService
	{
		public VaultService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		#region IVaultService Members

		public virtual void Delete(int vaultId)
		{
			// Checked outside the try block, so this exception reaches the caller unwrapped.
			if (vaultId == 0) throw new ArgumentNullException("vaultId");

			try
			{
				var userVaultRoles = GetVaultAccessForUser(CurrentUser, vaultId);
				// A numeric comparison on the enum, so any role value below FullControl is
				// refused.
				if (userVaultRoles < VaultRoles.FullControl)
				{
					throw new VaultDeniedException("Cannot delete vault without FullControl access");
				}
				// Media items are removed before the vault itself. If either call throws, Complete
				// is never reached and the scope is disposed without being marked complete.
				using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
				{
					MediaService.DeleteAllMediaItemsInVault(vaultId);

					VaultRepository.Delete(vaultId);

					scope.Complete();
				}
			} catch (Exception ex)
			{
				// Every failure, including the VaultDeniedException above, is wrapped here, so
				// callers see the denial only as the inner exception.
				var e = new ApplicationException("Unable to delete vault " + vaultId, ex);
				Log.Error(e.Message, ex);
				throw e;
			}
		}

		public virtual Vault Save(Vault vault, VaultServiceSaveOptions options)
		{
			if (vault == null) throw new ArgumentNullException("vault");

			// For a new vault the id is 0 or less, so creating one needs FullControl on that id,
			// as a global administrator has for any id.
			var userVaultRoles = GetVaultAccessForUser(CurrentUser, vault.Id);
			if (userVaultRoles != VaultRoles.FullControl)
			{
				throw new VaultDeniedException("The current user is not allowed to create or update the vault");
			}

			var dbVault = new DbVault(vault);

			using (var scope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified))
			{
				// options is a flags value and each part is saved on its own; for example,
				// AccessRights alone leaves the vault row untouched.
				if ((options & VaultServiceSaveOptions.Vault) > 0)
				{
					if (vault.Id <= 0)
					{
						VaultRepository.Create(dbVault);
						// Copies the generated id back onto the caller's object, so the access and
						// metadata updates below target the new row.
						vault.Id = dbVault.VaultId;
					}
					else
					{
						VaultRepository.UpdateVault(dbVault);
					}
				}

				if ((options & VaultServiceSaveOptions.AccessRights) > 0)
				{
					// A null list is replaced with an empty one, so the repository always receives
					// a list.
					vault.AccessList = vault.AccessList ?? new List<VaultAccess>();
					VaultRepository.UpdateVaultAccess(vault.Id, vault.AccessList.Select(x => new DbVaultAccess(x)).ToList());
				}

				if ((options & VaultServiceSaveOptions.MetadataDefinitions) > 0)
				{
					vault.MetadataDefinitions = vault.MetadataDefinitions ?? new List<VaultMetadataDefinition>();
					VaultRepository.UpdateVaultMetadataDefinitions(vault.Id, vault.MetadataDefinitions.Select(x => new DbVaultMetadataDefinition(x)).ToList());
				}

				scope.Complete();
			}

			return dbVault.ToVault();
		}

		public virtual List<Vault> Find(VaultQuery query)
		{
			if (query == null) {
				query = new VaultQuery();
            }
			var vaults = new List<Vault>();

			// There are three exclusive paths: a single vault by id, the vaults where the user
			// holds at least a given role, or every vault the user can see.
			if (query.Filter.Id.HasValue)
			{
				var vault = ApplicationInstance.GetVault(query.Filter.Id.Value, query.Populate.MetadataDefinitions, query.Populate.AccessList);
				if (vault != null && GetVaultAccessForUser(CurrentUser, vault.Id) > VaultRoles.None)
				{
					vaults.Add(vault);
				}
			}
			else if (query.Filter.UserMinAccess > VaultRoles.None)
			{
                vaults.AddRange(GetVaultsForUser(CurrentUser, query.Filter.UserMinAccess, query.Populate.MetadataDefinitions, query.Populate.AccessList));
			}
			else
			{
                vaults.AddRange(ApplicationInstance.GetVaults(query.Populate.MetadataDefinitions, query.Populate.AccessList)
                    .Where(v => GetVaultAccessForUser(CurrentUser, v.Id) > VaultRoles.None));
			}

			// Paging runs in memory after the access filter, so only visible vaults are counted;
			// Skip 10 with Take 5 returns the 11th to 15th visible vaults.
			if (query.Filter.Skip > 0)
			{
				vaults = vaults.Skip(query.Filter.Skip).ToList();
			}
			if (query.Filter.Take > 0)
			{
				vaults = vaults.Take(query.Filter.Take).ToList();
			}

			foreach (var vault in vaults)
			{
				// Each vault costs one more full access check when the role is populated.
				if (query.Populate.CurrentUserRole)
				{
					vault.CurrentUserRole = GetVaultAccessForUser(CurrentUser, vault.Id);
				}
			}

			return vaults;
		}

		public virtual List<VaultStatistics> FindStatistics(VaultStatisticsQuery query)
		{
			if (query == null) throw new ArgumentNullException("query");
			// Only lookup by id is supported, and the result is always a single-element list.
			if (!query.Filter.Id.HasValue) throw new NotImplementedException("Need to supply the vault id for the statistics to get");

			var statistics = VaultRepository.GetStatistics(query.Filter.Id.Value);
			var response = new List<VaultStatistics>() {
				statistics
			};
			return response;
		}

		public virtual VaultRoles GetVaultAccessForUser(IUser user, int vaultId)
		{
			if (user == null) throw new ArgumentNullException("user");

			// The administrator check uses the user without the impersonation claim, while the
			// per-vault lookup below is given the original user.
			var internalUser = GetUserWithoutImpersonification(user);

            VaultRoles vaultRoles;
            if (GlobalRoleIdentityService.IsUserInRole(internalUser, GlobalRoles.Administrator))
            {
                vaultRoles = VaultRoles.FullControl;
            } else
            {
                vaultRoles = ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(user, vaultId);
            }

            var coreUser = user as CoreUser;
            if (!string.IsNullOrEmpty(coreUser?.ImpersonatingClient))
            {
                var isAdmin = GlobalRoleIdentityService.IsUserInRole(new User(coreUser.ImpersonatingClient), GlobalRoles.Administrator);
                if (!isAdmin)
                {
                    var clientVaultRoles = ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(new User(coreUser.ImpersonatingClient), vaultId);
                    // Keeps only the role bits held by both the user and the client, so
                    // impersonation never yields more than the client alone holds.
                    vaultRoles = vaultRoles & clientVaultRoles;
                }
            }

            return vaultRoles;
		}

        internal IUser GetUserWithoutImpersonification(IUser user)
        {
            var coreUser = user as CoreUser;
            // Only a CoreUser with an impersonating client is rebuilt; any other user is returned
            // as is.
            if (coreUser?.ImpersonatingClient == null) {
                return user;
            }

            var claims = new List<Claim>();
            if (coreUser.Claims?.Count > 0)
            {
                // Copies every claim except the impersonating-client claim, then the identities
                // and username, into a new User.
                claims.AddRange(coreUser.Claims.Where(c => c.Type != "http://schemas.quasaro.se/ws/2016/identity/claims/impersonatingclient"));
            }

            var internalUser = new User(claims);
            foreach (var identity in coreUser.Identities)
            {
                internalUser.Identities.Add(identity);
            }

            internalUser.Username = coreUser.Username;
            return internalUser;
        }

		public virtual IDictionary<int, VaultRoles> GetVaultRolesForUser(IUser user, VaultRoles minimumRole)
		{
            // Administrators get FullControl on every vault in ApplicationInstance.Vaults,
            // whatever minimumRole is; here the check uses the role helper on the original user.
            var vaultRoles = ApplicationInstance.GlobalRoleHelper.GetRolesForUser(user).HasFlag(GlobalRoles.Administrator) 
                ? ApplicationInstance.Vaults.Keys.ToDictionary(v => v, v => VaultRoles.FullControl)
                : ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(user, minimumRole);

            if (vaultRoles.Count == 0)
            {
                return vaultRoles;
            }

            var coreUser = user as CoreUser;
            if (string.IsNullOrEmpty(coreUser?.ImpersonatingClient))
            {
                return vaultRoles;
            }

            var client = new User(coreUser.ImpersonatingClient);
            if (GlobalRoleIdentityService.IsUserInRole(client, GlobalRoles.Administrator))
            {
                return vaultRoles;
            }

            var clientVaultRoles = ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(client, minimumRole);
            var rolesToRemove = new List<int>();
            // The keys are copied first, so assigning values in the dictionary does not disturb
            // the loop. Removals are collected and applied after it.
            foreach (var vaultId in vaultRoles.Keys.ToList())
            {
                // Vaults the client does not hold at minimumRole are dropped; the others keep the
                // AND of both role sets.
                if (!clientVaultRoles.ContainsKey(vaultId))
                {
                    rolesToRemove.Add(vaultId);
                    continue;
                }

                vaultRoles[vaultId] = vaultRoles[vaultId] & clientVaultRoles[vaultId];
            }

            foreach (var vaultId in rolesToRemove)
            {
                vaultRoles.Remove(vaultId);
            }

            return vaultRoles;
		}

        /// <summary>
        /// Applies the same impersonation narrowing but filters by vault id only; the returned
        /// vaults carry no intersected roles.
        /// </summary>
        public virtual IList<Vault> GetVaultsForUser(IUser user, VaultRoles minimumRole, bool populateMetadataDefinitions, bool populateAccessList)
        {
            IList<Vault> vaults;
            if (GlobalRoleIdentityService.IsUserInRole(GetUserWithoutImpersonification(user), GlobalRoles.Administrator))
            {
                vaults = ApplicationInstance.GetVaults(populateMetadataDefinitions, populateAccessList);
            }
            else
            {
                var vaultIds = ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(user, minimumRole).Keys;
                if (vaultIds.Count == 0)
                {
                    return new List<Vault>();
                }
                
                vaults = ApplicationInstance.GetVaults(populateMetadataDefinitions, populateAccessList).Where(v => vaultIds.Contains(v.Id)).ToList();
            }

            if (vaults.Count == 0)
            {
                return vaults;
            }

            var coreUser = user as CoreUser;
            if (string.IsNullOrEmpty(coreUser?.ImpersonatingClient))
            {
                return vaults;
            }

            var client = new User(coreUser.ImpersonatingClient);
            if (GlobalRoleIdentityService.IsUserInRole(client, GlobalRoles.Administrator))
            {
                return vaults;
            }

            var clientVaultIds = ApplicationInstance.GlobalRoleHelper.GetVaultRolesForUser(client, minimumRole).Keys;
            // If the client has no vaults at minimumRole, nothing is returned even when the user
            // has some.
            if (clientVaultIds.Count == 0)
            {
                return new List<Vault>();
            }

            vaults = vaults.Where(uv => clientVaultIds.Any(id => id == uv.Id)).ToList();
            return vaults;
        }

		#endregion

        #region IVaultService Membyers

        /// <summary>
        /// Restricted to global administrators, as is UndeleteVault.
        /// </summary>
        public virtual IList<Vault> GetDeletedVaults(int skip, int take)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);
            return VaultRepository.GetDeletedVaults(skip, take).Select(v => v.ToVault()).ToList();
        }

        public virtual void UndeleteVault(int id)
        {
            ThrowUnlessRole(GlobalRoles.Administrator);
            VaultRepository.UndeleteVault(id);
        }

        public virtual void CleanUpDeletedVaults()
        {
            VaultRepository.CleanUpDeletedVaults();
        }

        #endregion
    }
}
