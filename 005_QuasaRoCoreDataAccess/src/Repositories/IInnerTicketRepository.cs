/*
 * Internal extension of the ticket repository: a change event, methods to add or remove an entry
 * under a given token, and a list of every registered ticket.
 */
using System;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal interface IInnerTicketRepository : ITicketRepository, IRepository
    {
        event EventHandler<TicketEntryEventArgs> TicketChanged;

        void AddTicket(string sessionToken, TicketEntry ticketEntry);
        void RemoveTicket(string sessionToken);

        RegisteredTicket[] GetAllTickets();
    }
}
