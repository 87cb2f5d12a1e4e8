using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Security;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface IOAuthAccessTokenRepository : IIvRepositoryBase
    {
        DbOAuthAccessToken RegisterAuthenticationTicket(TicketEntry ticketEntry);

        DbOAuthAccessToken GetRegisteredAuthenticationTicket(string accessToken);

        void UnregisterAccessToken(string accessToken);
    }
}
