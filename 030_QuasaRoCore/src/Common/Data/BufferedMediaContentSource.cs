/*
 * A media content source backed by a byte array that the caller supplies and that is kept by
 * reference.
 */
using System;
using System.IO;

namespace QuasaRo.Core.Common.Data
{
    public class BufferedMediaContentSource : MediaContentSource
    {
        private byte[] _content;

        public override long Length => _content.Length;

        public BufferedMediaContentSource(byte[] content)
        {
            _content = content ?? throw new ArgumentNullException(nameof(content));
        }

        /// <summary>
        /// Returns the same array that was passed in, not a copy. After Dispose it returns null.
        /// </summary>
        public byte[] GetBytes()
        {
            return _content;
        }

        public override Stream GetStream()
        {
            return new MemoryStream(_content);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _content = null;
            }

            base.Dispose(disposing);
        }
    }
}
