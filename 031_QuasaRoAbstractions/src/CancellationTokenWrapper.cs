/*
 * Adapts a framework CancellationToken to ICancellationToken. The throwing check is forwarded to
 * the token, and ShutdownToken exposes the same token.
 */
using System.Threading;

namespace QuasaRo.Abstractions
{
    public class CancellationTokenWrapper : ICancellationToken
    {
        public CancellationTokenWrapper(CancellationToken cancellationToken)
        {
            _cancellationToken = cancellationToken;
        }
        
        private CancellationToken _cancellationToken;
        public void ThrowIfCancellationRequested()
        {
            _cancellationToken.ThrowIfCancellationRequested();
        }

        public CancellationToken ShutdownToken => _cancellationToken;
    }
}
