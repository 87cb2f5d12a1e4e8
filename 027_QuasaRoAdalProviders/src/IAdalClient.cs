using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Graph;

namespace QuasaRo.Adal.Providers
{
    /// <summary>
    /// Directory look-ups of the Entra ID tenant.
    /// </summary>
    public interface IAdalClient
    {
        AdalConfigHelper Config { get; }
        void ClearCache();
        IList<Group> GetAllGroups();
        Task<IList<Group>> GetAllGroupsAsync();
        IList<User> FindMatchingUsers(string usernameToMatch);
        Task<IList<User>> FindMatchingUsersAsync(string usernameToMatch);
        IList<Group> FindMatchingGroups(string searchString);
        Task<IList<Group>> FindMatchingGroupsAsync(string searchString);
        Task<Application> GetApplicationAsync();
        Task<IList<AppRole>> FindMatchingAppRolesAsync(string searchString);
        IList<Group> GetGroupsForUser(string objectId);
        Task<IList<Group>> GetGroupsForUserAsync(string objectId);
    }
}
