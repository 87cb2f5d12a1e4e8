using System;
using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Wraps a stream read over the network: a read returns the requested count unless the end
    /// is reached (network streams may return less), and the wrapper keeps its own position,
    /// setting it on a seekable inner stream before each read, so readers that share the inner
    /// stream do not move each other's position.
    /// </summary>
    public class NetReadStream : Stream
    {
        private readonly object _lock = new object();
        private long _position;

        public NetReadStream(Stream stream)
        {
            InnerStream = stream ?? throw new ArgumentNullException(nameof(stream));
            _position = stream.CanSeek ? stream.Position : 0;
        }

        public Stream InnerStream { get; }

        public override bool CanRead => InnerStream.CanRead;
        public override bool CanSeek => InnerStream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => InnerStream.Length;

        public override long Position
        {
            get => _position;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            lock (_lock)
            {
                if (InnerStream.CanSeek && InnerStream.Position != _position)
                {
                    InnerStream.Position = _position;
                }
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
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (!CanSeek) throw new NotSupportedException();
            lock (_lock)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin: _position = offset; break;
                    case SeekOrigin.Current: _position += offset; break;
                    default: _position = InnerStream.Length + offset; break;
                }
                return _position;
            }
        }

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
