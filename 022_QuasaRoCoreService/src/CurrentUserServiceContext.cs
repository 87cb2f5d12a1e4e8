using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;

namespace QuasaRo.Core.Service
{
    // Temp create duplicate class for this to avoid touching legacy assembly(will prevent change and increase release files)
    [Obsolete("Use QuasaRo.Core.Common.Services.CurrentUserServiceContext in the QuasaRo.Core assembly instead")]
    public class CurrentUserServiceContext : IServiceContext
    {
        public IUser CurrentUser
        {
            // Reads the user on each access instead of storing it, so each call reflects whoever
            // is current at that moment.
            get { return IvSecurity.CurrentUser; }
        }
    }
}
