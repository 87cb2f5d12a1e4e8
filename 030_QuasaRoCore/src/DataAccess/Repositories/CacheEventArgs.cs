using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// What changed (EventType) and the event's payload, such as an id or a list of
    /// MetadataCacheArgs.
    /// </summary>
    public class CacheEventArgs : EventArgs
    {
        public CacheEventArgs(CacheEventType eventType, object argument)
        {
            EventType = eventType;
            Argument = argument;
        }

        public CacheEventType EventType { get; }

        public object Argument { get; }
    }
}
