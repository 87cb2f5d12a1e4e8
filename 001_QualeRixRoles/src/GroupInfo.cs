/*
 * Stores a group's account name and security identifier in plain settable fields, so an
 * IAccountPrincipal can exist without a directory object behind it.
 */
using System.Security.Principal;

namespace QualeRix.Roles
{
    internal class GroupInfo : IAccountPrincipal
    {
        private string _samAccountName;
        public string SamAccountName
        {
            get => _samAccountName;
            set => _samAccountName = value;
        }
        /// <summary>
        /// Stays null until a caller assigns it, and nothing here checks the value.
        /// </summary>
        private SecurityIdentifier _sid;
        public SecurityIdentifier Sid
        {
            get => _sid;
            set => _sid = value;
        }
    }
}
