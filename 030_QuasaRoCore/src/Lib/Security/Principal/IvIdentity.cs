using System.Security.Principal;

namespace QuasaRo.Core.Lib.Security.Principal
{
    /// <summary>
    /// Identity of a user known by name only; authenticated when the name is not empty.
    /// </summary>
    public class IvIdentity : GenericIdentity
    {
        public IvIdentity(string username)
            : base(username ?? string.Empty)
        {
        }
    }
}
