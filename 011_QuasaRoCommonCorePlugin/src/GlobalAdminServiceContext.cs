/*
 * Supplies a service context whose user comes from the thread's current principal and is then
 * given global administrator roles.
 */
using System.Threading;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Common.CorePlugin
{
    /// <summary>
    /// Service context for with admin global level permissions
    /// </summary>
    public class GlobalAdminServiceContext : IServiceContext
    {
        private CoreUser _user;

        public IUser CurrentUser
        {
            get
            {
                // The user is built on first access and then cached, so later changes to the
                // thread's principal don't affect it.
                if (_user == null)
                {
                    _user = CoreUser.Create(Thread.CurrentPrincipal, null);
                    _user.GlobalRoles = GlobalRoles.Administrator;
                }

                return _user;
            }
        }
    }
}
