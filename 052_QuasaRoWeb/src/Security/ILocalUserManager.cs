/*
 * Asynchronous operations on local user accounts: paging, lookup by id or name, creation,
 * deletion, password and email changes, credential validation, external logins, lockout and
 * approval flags, and claim retrieval. Many operations report their outcome through typed result
 * objects such as CreateUserResult, ChangePasswordResult or LocalIdentityResult.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Web.Security.Identity;
using Microsoft.AspNet.Identity;

namespace QuasaRo.Web.Security
{
    public interface ILocalUserManager
    {
        /// <summary>
        /// page and pageSize together select one DataPage of users.
        /// </summary>
        Task<DataPage<ILocalUser>> GetAllUsersAsync(int page, int pageSize);
        Task<ILocalUser> GetUserByIdAsync(string id);
        /// <summary>
        /// isApproved is nullable, so a caller may pass null instead of an approval choice.
        /// </summary>
        Task<CreateUserResult> CreateUserAsync(string userName, string password, string email, bool? isApproved);
        Task<bool> DeleteUserAsync(string userId);
        Task<ChangePasswordResult> SetPasswordAsync(string userId, string password);
        Task<ChangePasswordResult> ChangePasswordAsync(string userId, string oldPassword, string newPassword);
        Task<ChangeEmailResult> ChangeEmailAsync(string userId, string email);
        Task<ValidateUserResult> ValidateUserAsync(string username, string password);

        Task<ILocalUser> GetUserByUsernameAsync(string username, bool userIsOnline);

        Task<IList<string>> GetRolesForUserAsync(string username);

        Task<LocalIdentityResult> RemoveLoginAsync(string userId, UserLoginInfo loginInfo);
        Task<IList<UserLoginInfo>> GetLoginsAsync(string userId);

        Task<LocalIdentityResult> SetLockedOutAsync(string userId, bool userIsLockedOut);
        Task<LocalIdentityResult> SetIsApprovedAsync(string userId, bool userIsApproved);
        Task<IList<System.Security.Claims.Claim>> ValidateUserAndGetClaimsAsync(ValidateUserAndGetClaimsRequest request);
    }
}
