/*
 * Read-only view of a user: name, identities, role names, GlobalRoles flags, approval and
 * authentication flags, the IPrincipal and its claims.
 */
using System.Collections.Generic;
using System.Security.Claims;
using System.Security.Principal;

namespace QuasaRo.Common.Data
{
	public interface IUser
	{
		string Username { get; }

		IList<string> Roles { get; }

		GlobalRoles GlobalRoles { get; }

		bool IsHostManagement { get; }

		bool IsApproved { get; }

        IPrincipal Principal { get; }

        IList<string> Identities { get; }

        string EmailAddress { get; }

        string NameIdentifier { get; }

        bool IsAuthenticated { get; }

        IList<Claim> Claims { get; }
    }
}
