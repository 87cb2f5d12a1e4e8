using System;

namespace QuasaRo.Core
{
    /// <summary>
    /// Processing of the pending media did not finish for all items.
    /// </summary>
    [Serializable]
    public class ProcessPendingMediaException : QuasaRoCoreException
    {
        public ProcessPendingMediaException(string message) : base(message)
        {
        }
    }
}
