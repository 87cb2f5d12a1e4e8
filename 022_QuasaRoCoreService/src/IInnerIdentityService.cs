namespace QuasaRo.Core.Service
{
    using QuasaRo.Common.Data;
    using QuasaRo.Core.Common.Services;
    using QuasaRo.Common.Services;

    /// <summary>
    /// The service provides information about the current user. <br />
    /// This interface extends <see cref="IIdentityService"/> 
    /// by adding methods used in the kernel.
    /// </summary>
    [System.Obsolete("Use IInnerGlobalRoleIdentityService instead")]
    public interface IInnerIdentityService : IIdentityService
    {
        #region Methods

        /// <summary>
        /// Indicates whether the user is a member of a particular role.
        /// </summary>
        /// <param name="user">The user.</param>
        /// <param name="role">The role in question.</param>
        /// <returns>True -- the user is in the specified role, false -- otherwise.</returns>
        bool IsUserInRole(User user, GlobalRoles role);

        #endregion
    }
}
