using System;
using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Forward-only variant of <see cref="NetReadStream"/>: reads fill the requested count unless
    /// the end is reached, and the only way back is ResetStreamToBeginning.
    /// </summary>
    public class NetReadForwardStream : Stream
    {
        private long _position;

        public NetReadForwardStream(Stream stream)
        {
            InnerStream = stream ?? throw new ArgumentNullException(nameof(stream));
        }

        public Stream InnerStream { get; }

        public override bool CanRead => InnerStream.CanRead;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => InnerStream.Length;

        public override long Position
        {
            get => _position;
            set => throw new NotSupportedException();
        }

        /// <summary>
        /// Rewinds the inner stream, which must be seekable.
        /// </summary>
        public void ResetStreamToBeginning()
        {
            InnerStream.Position = 0;
            _position = 0;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var total = 0;
            while (total < count)
            {
                var read = InnerStream.Read(buffer, offset + total, count - total);
                if (read <= 0)
                {
                    break;
                }
                total += read;
            }
            _position += total;
            return total;
        }

        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();

        public override void Flush()
        {
        }

        public override void SetLength(long value) => throw new NotSupportedException();

        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                InnerStream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
