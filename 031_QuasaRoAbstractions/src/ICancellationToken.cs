/*
 * Cancellation abstraction offering a throwing check and the underlying framework token.
 */
using System.Threading;

namespace QuasaRo.Abstractions
{
    public interface ICancellationToken
    {
        void ThrowIfCancellationRequested();
        CancellationToken ShutdownToken { get; }
    }
}
