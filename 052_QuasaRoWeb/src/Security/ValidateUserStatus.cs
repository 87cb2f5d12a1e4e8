/*
 * Outcomes of validating a user: success, failed login, locked out, or not approved.
 */
namespace QuasaRo.Web.Security
{
    public enum ValidateUserStatus
    {
        Ok,

        LoginFailed,

        AccountLockedOut,

        AccountIsNotApproved,
    }
}
