/*
 * Media message event that adds nothing to MediaMessageEvent beyond its own type.
 */
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class HubMessageEvent : MediaMessageEvent
    {

    }
}
