/*
 * Adapts a directory UserPrincipal to IAccountPrincipal so users can be handled like groups, with
 * both properties forwarding to the wrapped user on every read.
 */
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;

namespace QualeRix.Roles
{
    class UserPrincipalWrapper : IAccountPrincipal
    {
        /// <summary>
        /// Set once in the constructor, where a null user is accepted and fails only when Sid or
        /// SamAccountName is read.
        /// </summary>
        private readonly UserPrincipal _user;
        public SecurityIdentifier Sid
        {
            get { return _user.Sid; }
        }

        public UserPrincipalWrapper(UserPrincipal user)
        {
            this._user = user;
        }

        public string SamAccountName
        {
            get { return _user.SamAccountName; }
        }
    }
}
