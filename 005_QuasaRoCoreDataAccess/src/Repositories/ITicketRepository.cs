/*
 * Maps session tokens to authentication tickets: registering returns a new token, lookup returns
 * the ticket string, and unregistering drops the token.
 */
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Repositories
{
    public interface ITicketRepository : IRepository
    {
        string RegisterAuthenticationTicket(TicketEntry ticketEntry);

        string GetRegisteredAuthenticationTicket(string sessionToken);

        void UnregisterSessionToken(string sessionToken);
    }
}
