using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Entities
{
    /// <summary>
    /// In-memory store of authentication tickets by session token. Expired tickets are dropped
    /// when they are read.
    /// </summary>
    public class TicketStore
    {
        private readonly ConcurrentDictionary<string, TicketEntry> _tickets = new ConcurrentDictionary<string, TicketEntry>();

        public string AddTicket(TicketEntry ticketEntry)
        {
            var sessionToken = Guid.NewGuid().ToString("N");
            AddTicket(sessionToken, ticketEntry);
            return sessionToken;
        }

        public void AddTicket(string sessionToken, TicketEntry ticketEntry)
        {
            _tickets[sessionToken] = ticketEntry;
        }

        public TicketEntry GetTicket(string sessionToken)
        {
            TicketEntry ticket;
            if (sessionToken == null || !_tickets.TryGetValue(sessionToken, out ticket)) return null;
            if (ticket.Expires < DateTime.UtcNow)
            {
                RemoveTicket(sessionToken);
                return null;
            }
            return ticket;
        }

        public bool RemoveTicket(string sessionToken)
        {
            TicketEntry ticket;
            return sessionToken != null && _tickets.TryRemove(sessionToken, out ticket);
        }

        public IEnumerable<KeyValuePair<string, TicketEntry>> GetAllTickets()
        {
            var now = DateTime.UtcNow;
            return _tickets.Where(i => i.Value.Expires >= now).ToList();
        }
    }
}
