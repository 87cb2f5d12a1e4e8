/*
 * Answers identity queries through the ASP.NET Roles and Membership static APIs. When role
 * management is disabled, role lookups return empty arrays. User search turns the '%' wildcard
 * into the provider's own wildcard. GetUser returns a JSON summary of the user.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using QuasaRo.Common.Extensions;
using QuasaRo.Common.Security;
using QuasaRo.Common.Web.Security;
using Microsoft.Extensions.Logging;

namespace QuasaRo.Common.Web
{
    class IdentityLookupService : IIdentityLookupService
    {
        private static ILogger? _logger;
        /// <summary>
        /// Created on first use and cached in a static field, so every instance shares one logger.
        /// </summary>
        private static ILogger? Logger => _logger ??= LogUtil.Logger<IdentityLookupService>();

        public string[] GetAllRoles()
        {
            // Starts as an empty array, so callers get an empty array when Roles is disabled.
            var roles = new string[0];
            if (System.Web.Security.Roles.Enabled)
            {
                roles = System.Web.Security.Roles.GetAllRoles();
            }
            return roles;
        }

        public string[] GetRolesForUser(string username)
        {
            var roles = new string[0];
            if (System.Web.Security.Roles.Enabled)
            {
                roles = System.Web.Security.Roles.GetRolesForUser(username);
            }
            return roles;
        }

        public FindUsersByNameResult FindUsersByName(string usernameToMatch, int pageIndex, int pageSize)
        {
            var filter = usernameToMatch;

            // Callers write '%' as the wildcard. With the Active Directory provider, "jo%" becomes
            // "jo*" before the search.
            var wildCard = Membership.Provider.GetMembershipProviderWildCard();
            if (wildCard != '%')
            {
                filter = usernameToMatch.Replace('%', wildCard);
            }

            Logger?.LogDebug($"FindUsersByName({filter}, {pageIndex}, {pageSize})");
            MembershipUserCollection? membershipUsers =
                Membership.FindUsersByName(filter, pageIndex, pageSize, out var totalRecords);
            Logger?.LogDebug($"found {membershipUsers?.Count ?? 0} hits, totalRecords {totalRecords}");
            var result = new FindUsersByNameResult()
            {
                TotalRecords = totalRecords,
                Users = new List<string>()
            };
            // The collection may be null or empty, and then Users stays an empty list while
            // TotalRecords keeps the provider's count.
            if (membershipUsers != null && membershipUsers.Count > 0)
            {
                foreach (MembershipUser membershipUser in membershipUsers)
                {
                    result.Users.Add(membershipUser.UserName);
                }
            }
            return result;
        }

        public string GetUser(string username, bool userIsOnline)
        {
            Logger?.LogTrace($"GetUser({username}, {userIsOnline})");
            MembershipUser? user = Membership.Provider.GetUser(username, userIsOnline);
            Logger?.LogTrace($"found : {user}");
            // Returns null for an unknown user, and otherwise a JSON string with the name, lockout
            // and approval flags.
            if (user == null)
            {
                return null;
            }

            return new IdentityServiceUserInfo()
            {
                Username = user.UserName,
                IsLockedOut = user.IsLockedOut,
                IsApproved = user.IsApproved
            }.ToJson();
        }

        public bool ValidateUser(string username, string password)
        {
            // The password is masked so it never appears in trace logs.
            Logger?.LogTrace("ValidateUser(" + username + ", ********)");
            bool ok = Membership.Provider.ValidateUser(username, password);
            Logger?.LogTrace($"Authenticated : {ok}");
            return ok;
        }

    }
}
