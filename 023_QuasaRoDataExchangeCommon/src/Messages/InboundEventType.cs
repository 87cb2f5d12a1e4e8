/*
 * Inbound event kinds; the explicit values make MediaUpdated 11, MediaDeleted 12,
 * MediaUpdateFailed 1035 and MediaDeleteFailed 1036.
 */
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum InboundEventType
    {
        ClientMessage,
        MediaCreated = 10,
        MediaUpdated,
        MediaDeleted,
        Failure = 1024,
        MediaCreateFailed = 1034,
        MediaUpdateFailed,
        MediaDeleteFailed,
        FileExistedAtExternalHub = 13
    }
}
