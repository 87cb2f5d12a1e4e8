using System.Security.Principal;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.UI.Mvc.Core
{
    /// <summary>
    /// System context for SDK calls. The user is created lazily on first access and given
    /// administrator global roles. The lazy creation is not synchronized, so concurrent first reads
    /// may each create a user.
    /// </summary>
    public class SdkClientServiceContext : IServiceContext
    {
        private CoreUser _user;

        public IUser CurrentUser
        {
            get
            {
                if (_user == null)
                {
                    _user = CoreUser.Create(QuasaRoSdkPrincipal.Default, null);
                    _user.GlobalRoles = GlobalRoles.Administrator;
                    // the services read global roles by identity: the setup makes "iv4sdk" (no claim type) a global administrator
                    _user.Identities.Add(_user.Username);
                }
                return _user;
            }
        }
    }
}
