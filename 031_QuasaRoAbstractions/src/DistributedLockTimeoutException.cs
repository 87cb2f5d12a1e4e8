namespace QuasaRo.Abstractions
{
    /// <summary>
    /// Thrown by an IDistributedLockFactory when the timeout elapses before the lock is acquired.
    /// </summary>
    public class DistributedLockTimeoutException : DistributedLockException
    {
        public DistributedLockTimeoutException(string message) : base(message)
        {
        }
    }
}
