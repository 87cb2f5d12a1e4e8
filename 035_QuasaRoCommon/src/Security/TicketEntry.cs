using System;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// An authentication ticket to register, with its expiry time (UTC).
    /// </summary>
    [Serializable]
    public class TicketEntry
    {
        public TicketEntry(string authTicket, TimeSpan validFor)
            : this(authTicket, DateTime.UtcNow.Add(validFor))
        {
        }

        public TicketEntry(string authTicket, DateTime expires)
        {
            AuthTicket = authTicket;
            Expires = expires;
        }

        public string AuthTicket { get; }

        public DateTime Expires { get; }
    }
}
