/*
 * Adapts the ASP.NET Membership and Roles providers to IIdentityLookupService and returns plain
 * strings, lists and JSON instead of provider types. When the role manager is disabled, the role
 * queries return an empty array without calling it. The user search maps the % wildcard to the
 * provider's own wildcard and reduces the matches to user names plus the total count. The
 * single-user lookup returns a JSON summary or null, and credential checks go straight to the
 * provider.
 */
using System;
using System.Collections.Generic;
using System.Web.Security;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Security;

namespace QuasaRo.Common.Lib.Web
{
    internal class IdentityLookupService : IIdentityLookupService
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof (IdentityLookupService));

        public string[] GetAllRoles()
        {
            // Empty array rather than null, so callers can enumerate the result even when roles
            // are disabled.
            var roles = new string[0];
            if (System.Web.Security.Roles.Enabled)
                roles = System.Web.Security.Roles.GetAllRoles();

            return roles;
        }

        public string[] GetRolesForUser(string username)
        {
            string[] rolesForUser = new string[0];
            if (System.Web.Security.Roles.Enabled)
                rolesForUser = System.Web.Security.Roles.GetRolesForUser(username);

            return rolesForUser;
        }

        public FindUsersByNameResult FindUsersByName(string usernameToMatch, int pageIndex, int pageSize)
        {
            // membership api wildcard is always %
            // map this to the this provider's wild card
            string replacedUserName = usernameToMatch;
            // Example: with a provider whose wildcard is '*', 'jo%' becomes 'jo*'; when the
            // provider already uses '%', the input is passed through unchanged.
            char membershipProviderWildCard=MembershipExtensions.GetMembershipProviderWildCard(Membership.Provider);
            if (membershipProviderWildCard != '%')
            {
                replacedUserName = usernameToMatch.Replace('%', membershipProviderWildCard);
            }
            

            Log.Debug(string.Format("FindUsersByName({0}, {1}, {2})", replacedUserName, pageIndex, pageSize));
            int totalRecords;
            var users = Membership.FindUsersByName(replacedUserName, pageIndex, pageSize, out totalRecords);
            // The hit count is logged as 0 when the provider returns null.
            Log.Debug(string.Format("found {0} hits, totalRecords {1}", users?.Count??0, totalRecords));
            
            var findResult = new FindUsersByNameResult()
                             {
                                 TotalRecords = totalRecords, 
                                 Users = new List<string>()
                             };

            // When nothing matched, Users stays an empty list rather than null, and TotalRecords
            // still reports the provider's count.
            if (users != null && users.Count>0)
            {
                foreach (MembershipUser membershipUser in users)
                {
                    findResult.Users.Add(membershipUser.UserName);
                }
            }

            return  findResult;
        }

        public string GetUser(string username, bool userIsOnline)
        {
            Log.Verbose(string.Format("GetUser({0}, {1})", username, userIsOnline));
            var membershipUser = Membership.Provider.GetUser(username, userIsOnline);
            Log.Verbose(string.Format("found : {0}", membershipUser));
            if (membershipUser == null)
                return null;

            var userInfo = new IdentityServiceUserInfo()
                           {
                               Username = membershipUser.UserName, 
                               IsLockedOut = membershipUser.IsLockedOut, 
                               IsApproved = membershipUser.IsApproved,

                           };

            // Only the user name and the lock-out and approval flags go into the JSON; no other
            // MembershipUser fields are included.
            return userInfo.ToJson();
        }

        public bool ValidateUser(string username, string password)
        {
            Log.Verbose("ValidateUser(" + username + ", ********)");
            bool authenticated = Membership.Provider.ValidateUser(username, password);
            Log.Verbose(string.Format("Authenticated : {0}",authenticated));
            return authenticated;
        }
    }
}
