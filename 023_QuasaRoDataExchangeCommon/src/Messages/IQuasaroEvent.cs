namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Marker for every message that travels on the Service Bus queues, outbound and inbound.
    /// </summary>
    public interface IQuasaroEvent
    {
    }
}
