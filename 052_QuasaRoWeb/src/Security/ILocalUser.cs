/*
 * A local account: id, name, email, role ids, approval and lockout flags, whether a password is
 * set, and its external logins.
 */
using System.Collections.Generic;

namespace QuasaRo.Web.Security
{
    public interface ILocalUser
    {
        string Id { get; set; }
        string UserName { get; set; }
        string Email { get; set; }
        IList<string> GetRoleIds();

        bool IsApproved { get; }
        bool IsLockedOut { get; }

        bool HasPassword();
        IList<LoginInfo> Logins { get; }
    }
}
