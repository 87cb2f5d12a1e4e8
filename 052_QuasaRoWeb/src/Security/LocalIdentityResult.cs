using System.Collections.Generic;

namespace QuasaRo.Web.Security
{
    /// <summary>
    /// Outcome of a change to a local account; Errors holds the reasons when it did not succeed.
    /// </summary>
    public class LocalIdentityResult
    {
        public bool Succeeded { get; set; }
        public IEnumerable<string> Errors { get; set; }
    }

    public class ChangePasswordResult : LocalIdentityResult
    {
    }

    public class ChangeEmailResult : LocalIdentityResult
    {
    }

    public class CreateUserResult : LocalIdentityResult
    {
        public ILocalUser User { get; set; }
    }
}
