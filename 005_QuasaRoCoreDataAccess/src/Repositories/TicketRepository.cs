/*
 * Keeps authentication tickets in a private TicketStore keyed by session token. The public
 * ITicketRepository methods raise TicketChanged after a successful add or remove. The inner
 * AddTicket and RemoveTicket change the store without raising the event, so subscribers only hear
 * about changes made through the public methods.
 */
using System;
using System.Linq;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class TicketRepository : IInnerTicketRepository
    {
        public event EventHandler<TicketEntryEventArgs> TicketChanged;

        private readonly TicketStore _ticketStore = new TicketStore();

        public string RegisterAuthenticationTicket(TicketEntry ticketEntry)
        {
            // The store creates the session token, and the event fires only after the entry is
            // stored.
            String sessionToken = _ticketStore.AddTicket(ticketEntry);
            TicketAdded(sessionToken, ticketEntry);
            return sessionToken;
        }

        public string GetRegisteredAuthenticationTicket(string sessionToken)
        {
            TicketEntry t = _ticketStore.GetTicket(sessionToken);
            // A null entry from the store yields null instead of an AuthTicket.
            if (t == null) return null;
            return t.AuthTicket;
        }

        public void UnregisterSessionToken(string sessionToken)
        {
            Boolean removed=_ticketStore.RemoveTicket(sessionToken);
            // The removal event fires only when the store reports something was removed, so an
            // unknown token raises nothing.
            if (removed) TicketRemoved(sessionToken);
        }

        protected virtual void OnTicketChanged(TicketEntryEventArgs e)
        {
            // Copying the delegate first means a handler unsubscribed between the null check and
            // the call cannot cause a null invocation.
            EventHandler<TicketEntryEventArgs> handler = TicketChanged;
            if (handler != null) handler(this, e);
        }

        private void TicketAdded(String sessionToken,TicketEntry ticket)
        {
            OnTicketChanged(new TicketEntryEventArgs
                                {
                                    SessionToken = sessionToken,
                                    Change = TicketEntryChange.Added,
                                    Entry = ticket
                                });

        }

        private void TicketRemoved(String sessionToken)
        {
            OnTicketChanged(new TicketEntryEventArgs
                                {
                                    Change = TicketEntryChange.Removed,
                                    SessionToken = sessionToken
                                });
        }

        public void AddTicket(string sessionToken, TicketEntry ticketEntry)
        {
            _ticketStore.AddTicket(sessionToken, ticketEntry);
        }

        public void RemoveTicket(string sessionToken)
        {
            _ticketStore.RemoveTicket(sessionToken);
        }

        public RegisteredTicket[] GetAllTickets()
        {
            // Each store pair becomes a RegisteredTicket, with the key as its session token.
            return _ticketStore.GetAllTickets().Select(i=>new RegisteredTicket(i.Key, i.Value)).ToArray();
        }
    }
}
