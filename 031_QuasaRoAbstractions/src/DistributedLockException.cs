using System;

namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Thrown by an IDistributedLockFactory when a lock cannot be acquired.
    /// </summary>
    public class DistributedLockException : Exception
    {
        public DistributedLockException(string message) : base(message)
        {
        }

        public DistributedLockException(string message, Exception innerException) : base(message, innerException)
        {
        }
    }
}
