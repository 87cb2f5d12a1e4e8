using System;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// In-process hub for cache change events: repositories and services notify it, caches and
    /// plug-ins subscribe to Trigger and drop or reload what the event names. Subscribers run
    /// synchronously on the notifying thread, in subscription order.
    /// </summary>
    public class CacheEventHub
    {
        public static CacheEventHub Instance { get; } = new CacheEventHub();

        public event EventHandler<CacheEventArgs> Trigger;

        public void Notify(object sender, CacheEventType eventType)
        {
            Notify(sender, eventType, null);
        }

        public void Notify(object sender, CacheEventType eventType, object argument)
        {
            Trigger?.Invoke(sender, new CacheEventArgs(eventType, argument));
        }
    }
}
