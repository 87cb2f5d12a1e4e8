/*
 * Pairs a session token with its ticket entry as a data contract, so both travel together when
 * serialized. The constructor stores the two values without checking them.
 */
using System.Runtime.Serialization;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.DataAccess.Entities
{
    [DataContract(Namespace = "http://schemas.datacontract.org/2004/07/QuasaRo.Core.Host.Wcf")]
    public class RegisteredTicket
    {
        [DataMember]
        public string SessionToken { get; set; }

        [DataMember]
        public TicketEntry Ticket { get; set; }

        public RegisteredTicket(string sessionToken, TicketEntry ticket)
        {
            SessionToken = sessionToken;
            Ticket = ticket;
        }
    }
}
