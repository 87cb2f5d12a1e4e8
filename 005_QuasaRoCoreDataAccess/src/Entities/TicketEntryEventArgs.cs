/*
 * Event data for ticket changes; TicketRepository leaves Entry null on removals.
 */
using System;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Entities
{
    public class TicketEntryEventArgs : EventArgs
    {
        public String SessionToken { get; set; }
        public TicketEntry Entry { get; set; }
        public TicketEntryChange Change { get; set; }
    }
}
