/*
 * Wraps an existing stream as a media content source, handing out that same stream from every
 * GetStream call.
 */
using System.IO;

namespace QuasaRo.Core.Common.Data
{
    public class StreamedMediaContentSource : MediaContentSource
    {
        public override long Length => _stream.Length;

        public StreamedMediaContentSource(Stream stream)
        {
            if (stream == null)
            {
                throw new System.ArgumentNullException(nameof(stream));
            }

            _stream = stream;
        }

        public override Stream GetStream()
        {
            // Rewinds before each return, so the stream must be seekable; otherwise setting
            // Position throws NotSupportedException.
            _stream.Position = 0;
            return _stream;
        }

        private Stream _stream;

        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            if (disposing)
            {
                // Only the reference is dropped; the wrapped stream is not disposed here.
                _stream = null;
            }
            base.Dispose(disposing);
        }
    }
}
