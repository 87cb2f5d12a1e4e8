using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace QuasaRo.Common.Services
{
	/// <summary>
	/// Service to handle identities, i.e. users and groups.
	/// </summary>
	[ServiceContract(Namespace = "http://beldavia.se/QuasaRo/v4/Client/IdentityService")]
	[Obsolete("IIdentityService is obsolete, use IGlobalRoleIdentityService instead.")]
	public interface IIdentityService : IService
	{
		/// <summary>
		/// Retrieves a list of identities matching the specified query
		/// </summary>
		/// <param name="query">Identity query</param>
		/// <returns>List of identities matching the query</returns>
		[OperationContract]
		IList<Identity> Find(IdentityQuery query);

		/// <summary>
		/// Creates a new identity or updates an existing identity.
		/// </summary>
		/// <param name="identity">Identity to store.</param>
		/// <returns>Stored identity.</returns>
		[OperationContract]
		Identity Store(Identity identity);

		/// <summary>
		/// Determines whether a user has a specific role (or more than one role)
		/// </summary>
		/// <param name="roles">The roles to determine.</param>
		/// <returns><c>true</c> if the user has the specified role(s); <c>false</c> otherwise.</returns>
		[OperationContract]
		bool IsUserInRole(GlobalRoles roles);

		/// <summary>
		/// Returns the global roles held by the calling user. IsUserInRole checks roles against the
		/// same caller, so the two calls should agree for a given user.
		/// </summary>
		[OperationContract]
		GlobalRoles GetRolesForCurrentUser();
	}

	/// <summary>
	/// Service for setting up demo content and clearing caches. Neither operation takes arguments
	/// or returns a result, so the caller gets no report of what was changed.
	/// </summary>
	[ServiceContract(Namespace = "http://beldavia.se/QuasaRo/v4/Client/DemoService")]
	public interface IDemoService : IService
	{
		/// <summary>
		/// Creates the demo content on the server; the contract returns nothing.
		/// </summary>
		[OperationContract]
		void SetupDemoContent();

		/// <summary>
		/// Clears cached data on the server; the contract takes no scope, so a caller cannot pick
		/// which cache to clear.
		/// </summary>
		[OperationContract]
		void ClearCache();
	}
}
