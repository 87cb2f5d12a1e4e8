using System;
using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Read-only view of Length bytes of another stream, starting at Offset. A seekable inner
    /// stream is positioned before every read, so several views can share it; a forward-only one
    /// must already stand at Offset. Disposing the view disposes the inner stream.
    /// </summary>
    public class PartialStream : Stream
    {
        private readonly Stream _stream;
        private readonly long _offset;
        private readonly long _length;
        private long _position;

        public PartialStream(Stream stream, long offset, long length)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            if (offset < 0) throw new ArgumentOutOfRangeException(nameof(offset));
            if (length < 0) throw new ArgumentOutOfRangeException(nameof(length));
            _offset = offset;
            _length = stream.CanSeek ? Math.Max(0, Math.Min(length, stream.Length - offset)) : length;
        }

        public override bool CanRead => _stream.CanRead;
        public override bool CanSeek => _stream.CanSeek;
        public override bool CanWrite => false;
        public override long Length => _length;

        public override long Position
        {
            get => _position;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            var remaining = _length - _position;
            if (remaining <= 0 || count <= 0)
            {
                return 0;
            }
            if (count > remaining)
            {
                count = (int)remaining;
            }
            if (_stream.CanSeek && _stream.Position != _offset + _position)
            {
                _stream.Position = _offset + _position;
            }
            var read = _stream.Read(buffer, offset, count);
            _position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            if (!CanSeek) throw new NotSupportedException();
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin: target = offset; break;
                case SeekOrigin.Current: target = _position + offset; break;
                default: target = _length + offset; break;
            }
            if (target < 0) throw new IOException("An attempt was made to move the position before the beginning of the stream.");
            _position = target;
            return _position;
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
                _stream.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
