/*
 * Supplies the service context's current user straight from IvSecurity on every read.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Security;

namespace QuasaRo.Core.Common.Services
{
    public class CurrentUserServiceContext : IServiceContext
    {
        public IUser CurrentUser => IvSecurity.CurrentUser;
    }
}
