/*
 * Resolves and maintains global role assignments for claim identities, treating GlobalRoles as a
 * bit set so role tests are bitwise ANDs. Find lists assignments for administrators only. Store
 * writes or deletes one inside a transaction and afterwards re-checks that the current user still
 * holds Administrator. Once a write has been attempted, Store announces GlobalRoleIdentityModified
 * on the cache event hub whether or not it succeeds. GetRolesForUser computes a user's effective
 * roles, which the IsUserInRole overloads then test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Transactions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Transactions;

namespace QuasaRo.Core.Service;
internal class GlobalRoleIdentityService : ServiceBase, IInnerGlobalRoleIdentityService
{
	public GlobalRoleIdentityService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
	{
	}

	public virtual IList<GlobalRoleIdentity> Find(GlobalRoleIdentityQuery query)
	{
		if (!IsUserInRole(GlobalRoles.Administrator))
		{
			// The rejected user is named as "<null>" when there is no current user, otherwise as
			// the comma-joined identities, or as the username when the user has no identities.
			string userDescription = ((CurrentUser == null) ? "<null>" : ((CurrentUser.Identities.Count <= 0) ? CurrentUser.Username : CurrentUser.Identities.Aggregate((string a, string b) => a + "," + b)));
			throw new UnauthorizedAccessException("User '" + userDescription + "' is not member of the Administrator Global role and is not allowed to view identity items.");
		}
		string claimType = query.Filter.ClaimType;
		string claimValue = query.Filter.ClaimValue;
		IEnumerable<DbGlobalRoleIdentity> identities;
		// A claim value selects at most one identity by its claim type and claim value key;
		// without one, identities are loaded by role. The role filter below applies to both paths.
		if (!string.IsNullOrEmpty(claimValue))
		{
			List<DbGlobalRoleIdentity> list = new List<DbGlobalRoleIdentity>();
			DbGlobalRoleIdentity dbGlobalRoleIdentity = GlobalRoleIdentityRepository.FindByKey(claimType, claimValue);
			if (dbGlobalRoleIdentity != null)
			{
				list.Add(dbGlobalRoleIdentity);
			}
			identities = list;
		}
		else
		{
			identities = GlobalRoleIdentityRepository.FindByRole(query.Filter.Roles ?? GlobalRoles.None);
		}
		GlobalRoles matchingRoles = query.Filter.Roles ?? GlobalRoles.None;
		// Keeps an identity when its GlobalRoleId shares at least one bit with the requested
		// roles; when no roles are requested nothing is filtered.
		if (matchingRoles != GlobalRoles.None)
		{
			identities = (from dbGlobalRoleIdentity in identities
				where ((int)matchingRoles & dbGlobalRoleIdentity.GlobalRoleId) != 0
				select dbGlobalRoleIdentity).ToList();
		}
		// Skip and Take act only when positive and run in this order, so Skip 20 with Take 10
		// returns items 21 to 30.
		if (query.Filter.Skip > 0)
		{
			identities = identities.Skip(query.Filter.Skip);
		}
		if (query.Filter.Take > 0)
		{
			identities = identities.Take(query.Filter.Take);
		}
		return (from db in identities
			select db.ToGlobalRoleIdentity()).ToList();
	}

	public virtual GlobalRoleIdentity Store(GlobalRoleIdentity identity)
	{
		ThrowUnlessRole(GlobalRoles.Administrator, null);
		if (identity == null)
		{
			throw new ArgumentNullException("identity");
		}
		using CoreTransactionScope coreTransactionScope = new CoreTransactionScope(TransactionScopeOption.Required, System.Data.IsolationLevel.Unspecified);
		try
		{
			// Assigning no roles deletes the identity's row instead of storing an empty role set.
			if (identity.Roles == GlobalRoles.None)
			{
				GlobalRoleIdentityRepository.Delete(identity.ClaimType, identity.ClaimValue);
			}
			else
			{
				DbGlobalRoleIdentity db = new DbGlobalRoleIdentity(identity);
				GlobalRoleIdentityRepository.CreateOrUpdate(db);
			}
			DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.GlobalRoleIdentityModified, identity);
			// Runs after the write so the current user's roles reflect it; throwing here skips
			// Complete, so the transaction rolls the change back.
			if ((GetRolesForCurrentUser() & GlobalRoles.Administrator) == GlobalRoles.None)
			{
				throw new UnauthorizedAccessException("Cannot remove Administrator role for current user.");
			}
			coreTransactionScope.Complete();
			return identity;
		}
		catch
		{
			(GlobalRoleIdentityRepository as ICachedRepository)?.ClearCache();
			// Any failure clears the repository cache if it has one and announces the change
			// again, so listeners can reload what the rollback restored.
			DataAccess.Repositories.CacheEventHub.Instance.Notify(this, DataAccess.Repositories.CacheEventType.GlobalRoleIdentityModified, identity);
			throw;
		}
	}

	public virtual GlobalRoles GetRolesForCurrentUser()
	{
		return GetRolesForUser(CurrentUser);
	}

	/// <summary>
	/// Returns no roles for a null user and Administrator for the core principal or host
	/// management. Otherwise it returns the roles from GlobalRoleHelper, narrowed when the user
	/// impersonates a client.
	/// </summary>
	internal virtual GlobalRoles GetRolesForUser(IUser user)
	{
		if (user == null)
		{
			return GlobalRoles.None;
		}
		if (user.Principal is QuasaRoCorePrincipal || user.IsHostManagement)
		{
			return GlobalRoles.Administrator;
		}
		GlobalRoles rolesForUser = ApplicationInstance.GlobalRoleHelper.GetRolesForUser(user);
		string impersonatingClient = (user as CoreUser)?.ImpersonatingClient;
		if (string.IsNullOrEmpty(impersonatingClient))
		{
			return rolesForUser;
		}
		// When the user is impersonating, an administrator on one side defers to the other side's
		// roles; otherwise only roles held by both count. Example: a user with A|B impersonating a
		// client with B|C ends up with B.
		GlobalRoles rolesForClient = ApplicationInstance.GlobalRoleHelper.GetRolesForUser(new User(impersonatingClient));
		if ((rolesForClient & GlobalRoles.Administrator) == GlobalRoles.Administrator)
		{
			return rolesForUser;
		}
		if ((rolesForUser & GlobalRoles.Administrator) == GlobalRoles.Administrator)
		{
			return rolesForClient;
		}
		return rolesForClient & rolesForUser;
	}

	public virtual bool IsUserInRole(IUser user, GlobalRoles roles)
	{
		// An empty request always passes; otherwise one shared role is enough, so asking for A|B
		// matches a user holding only B.
		if (roles == GlobalRoles.None)
		{
			return true;
		}
		GlobalRoles rolesForUser = GetRolesForUser(user);
		return (roles & rolesForUser) > GlobalRoles.None;
	}

	public virtual bool IsUserInRole(GlobalRoles roles)
	{
		return IsUserInRole(CurrentUser, roles);
	}
}
