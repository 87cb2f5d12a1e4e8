using System;
using System.IO;

namespace QuasaRo.Core.Lib.IO
{
    /// <summary>
    /// Seekable stream over the data of another stream from an offset on. The inner stream is
    /// only read forward, in blocks of bufferSize bytes, as far as reads ask for; what was read is
    /// kept in memory, so seeking back costs nothing. Disposing it disposes the inner stream.
    /// </summary>
    public class PartialBufferedStream : Stream
    {
        private readonly Stream _stream;
        private readonly int _bufferSize;
        private readonly MemoryStream _buffer = new MemoryStream();
        private bool _endOfStream;
        private long _position;

        public PartialBufferedStream(Stream stream, long offset, int bufferSize)
        {
            _stream = stream ?? throw new ArgumentNullException(nameof(stream));
            if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
            _bufferSize = bufferSize;
            if (stream.CanSeek)
            {
                stream.Position = offset;
            }
            else
            {
                // A forward-only stream is moved to the offset by reading past it.
                var skip = new byte[Math.Min(bufferSize, 81920)];
                while (offset > 0)
                {
                    var read = stream.Read(skip, 0, (int)Math.Min(skip.Length, offset));
                    if (read <= 0) break;
                    offset -= read;
                }
            }
        }

        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => false;

        public override long Length
        {
            get
            {
                FillTo(long.MaxValue);
                return _buffer.Length;
            }
        }

        public override long Position
        {
            get => _position;
            set => Seek(value, SeekOrigin.Begin);
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            FillTo(_position + count);
            if (_position >= _buffer.Length)
            {
                return 0;
            }
            _buffer.Position = _position;
            var read = _buffer.Read(buffer, offset, count);
            _position += read;
            return read;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            long target;
            switch (origin)
            {
                case SeekOrigin.Begin: target = offset; break;
                case SeekOrigin.Current: target = _position + offset; break;
                default: target = Length + offset; break;
            }
            if (target < 0) throw new IOException("An attempt was made to move the position before the beginning of the stream.");
            _position = target;
            return _position;
        }

        private void FillTo(long length)
        {
            if (_endOfStream || _buffer.Length >= length)
            {
                return;
            }
            var block = new byte[_bufferSize];
            _buffer.Position = _buffer.Length;
            while (_buffer.Length < length)
            {
                var read = _stream.Read(block, 0, block.Length);
                if (read <= 0)
                {
                    _endOfStream = true;
                    return;
                }
                _buffer.Write(block, 0, read);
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
                _stream.Dispose();
                _buffer.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
