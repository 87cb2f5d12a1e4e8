using System.Security.Principal;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.Lib.Security.Principal
{
    /// <summary>
    /// Principal built from an identity ticket: the user's roles and the client that
    /// impersonates the user, if any.
    /// </summary>
    public class IvPrincipal : GenericPrincipal, IImpersonatingPrincipal
    {
        public IvPrincipal(IIdentity identity, string[] roles)
            : base(identity, roles)
        {
            Roles = roles;
        }

        public string[] Roles { get; }

        public string ImpersonatingClient { get; set; }
    }
}
