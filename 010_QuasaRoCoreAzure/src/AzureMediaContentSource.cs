using System;
using System.IO;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Azure
{
    /// <summary>
    /// Content source that produces its stream from a generator, so the data is fetched only when a
    /// stream is first requested.
    /// </summary>
    public class AzureMediaContentSource : MediaContentSource, IAzureMediaContentSource
    {
        public virtual Uri ReadableSource { get; }

        protected Func<long, long, Stream> StreamGenerator;

        /// <summary>
        /// Length is the requested portion, not TotalLength; zero length passed to the constructor
        /// reports zero here.
        /// </summary>
        public override long Length => InnerLength;

        protected long InnerLength { get; set; }

        public AzureMediaContentSource()
        {
        }

        public AzureMediaContentSource(Uri readableBlobUri, Func<long, long, Stream> streamGenerator, long totalLength, long offset = 0, long length = 0)
        {
            ReadableSource = readableBlobUri;
            StreamGenerator = streamGenerator;
            this.TotalLength = totalLength;
            this.Offset = offset;
            InnerLength = length;
        }

        /// <summary>
        /// Called only by GetStream(), this method buffers the stream to memory (unless the source stream is a MemoryStream) 
        /// in order to allow multi-threaded access to the seekable stream
        /// see Issue 22871: Using NetReadStream vs. MemoryStream for Azure Blob Source Streams
        /// </summary>
        /// <returns>A seekable stream that maintains its current read position</returns>
        private Stream CreateStream()
        {
            // A MemoryStream is returned as is because it is already seekable and in memory.
            var streamSource = StreamGenerator(Offset, Length);

            if (streamSource is MemoryStream memoryStream)
            {
                return memoryStream;
            }

            return new NetReadStream(streamSource);
        }

        private Stream _stream;
        private bool _streamIsRead;

        /// <summary>
        /// Each call after the first disposes the previous stream and builds a new one, so a caller
        /// must not keep using a stream after calling again.
        /// </summary>
        public override Stream GetStream()
        {
            if (_streamIsRead)
            {
                _stream?.Dispose();
                _stream = null;
            }

            if (_stream == null)
            {
                _stream = CreateStream();
            }

            _streamIsRead = true;
            return _stream;
        }

        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            if (disposing)
            {
                // Dropping the generator releases the captured blob and makes later GetStream
                // calls fail instead of reopening it.
                StreamGenerator = null;
                InnerLength = 0L;
            }
            base.Dispose(disposing);
        }
    }
}
