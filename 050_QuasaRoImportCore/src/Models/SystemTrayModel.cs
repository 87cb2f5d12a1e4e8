/*
 * Lets any code post a status message to subscribers of the static StatusChanged event. The sender
 * is always null, and nothing happens without subscribers.
 */
using System;

namespace QuasaRo.Import.Core.Models
{
    public class SystemTrayModel
    {
        public static event EventHandler<StatusChangedEventArgs> StatusChanged;

        public static void InformUser(string message)
        {
            StatusChanged?.Invoke(null, new StatusChangedEventArgs() { Message = message });
        }
    }

    public class StatusChangedEventArgs : EventArgs
    {
        public string Message { get; set; }
    }
}
