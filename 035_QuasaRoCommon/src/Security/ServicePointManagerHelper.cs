using System;
using System.Net;
using System.Net.Security;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// Puts a certificate validation callback on ServicePointManager until disposed, then brings
    /// back the one it replaced.
    /// </summary>
    public class ServicePointManagerHelper : IDisposable
    {
        private readonly RemoteCertificateValidationCallback _previous;

        public ServicePointManagerHelper(RemoteCertificateValidationCallback callback)
        {
            _previous = ServicePointManager.ServerCertificateValidationCallback;
            ServicePointManager.ServerCertificateValidationCallback = callback;
        }

        public void Dispose()
        {
            ServicePointManager.ServerCertificateValidationCallback = _previous;
        }
    }
}
