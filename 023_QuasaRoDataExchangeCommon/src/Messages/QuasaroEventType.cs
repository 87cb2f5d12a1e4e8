/*
 * Event kinds; MediaCreated to MediaDeleted take 0 to 2, while ConfigurationUpdated is 1000 and
 * PushClientConfig follows as 1001.
 */
using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Message types
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum QuasaroEventType
    {
        MediaCreated,
        MediaUpdated,
        MediaDeleted,
        ConfigurationUpdated = 1000,
        PushClientConfig
    }
}
