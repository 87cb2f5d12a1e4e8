/*
 * Looks up users and roles by name: lists all roles or one user's roles, finds users page by page
 * with index and size, and validates a username and password.
 */
namespace QuasaRo.Common.Security
{
    public interface IIdentityLookupService
    {
        string[] GetAllRoles();

        string[] GetRolesForUser(string username);

        FindUsersByNameResult FindUsersByName(string usernameToMatch, int pageIndex, int pageSize);

        bool ValidateUser(string username, string password);

        string GetUser(string username, bool userIsOnline);
    }
}
