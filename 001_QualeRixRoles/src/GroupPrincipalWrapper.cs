/*
 * Adapts a directory GroupPrincipal to IAccountPrincipal by forwarding each property read to the
 * wrapped group instead of copying values at construction.
 */
using System.Security.Principal;
using System.DirectoryServices.AccountManagement;
namespace QualeRix.Roles
{
    class GroupPrincipalWrapper : IAccountPrincipal
    {
        /// <summary>
        /// The constructor does not check for null, so a null group fails only when a property is
        /// read.
        /// </summary>
        private readonly GroupPrincipal _group;
        public string SamAccountName
        {
            get { return _group.SamAccountName; }
        }
        public SecurityIdentifier Sid
        {
            get { return _group.Sid; }
        }

        public GroupPrincipalWrapper(GroupPrincipal group)
        {
            this._group = group;
        }
    }
}
