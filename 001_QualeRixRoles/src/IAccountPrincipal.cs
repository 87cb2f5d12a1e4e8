/*
 * Read-only account name and SID shared by users and groups.
 */
using System.Security.Principal;
namespace QualeRix.Roles
{
    interface IAccountPrincipal
    {
        string SamAccountName { get; }
        SecurityIdentifier Sid { get; }
    }
}
