/*
 * A media content source whose bytes are the UTF-8 encoding of an object serialized to JSON,
 * produced the first time they are needed and then kept.
 */
using System;
using System.IO;
using System.Text;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Common.Data
{
    public class BufferedJsonContentSource : MediaContentSource
    {
        private Lazy<byte[]> _lazySerializedContent;

        private byte[] SerializedContent => _lazySerializedContent.Value;

        public override long Length => SerializedContent.Length;

        public BufferedJsonContentSource(object content, IJsonConverter jsonConverter)
        {
            if (content == null)
            {
                throw new ArgumentNullException(nameof(content));
            }

            // Serialization is deferred until Length, GetBytes or GetStream first runs. Every
            // later call reuses the same array, so content changed after that point is not picked
            // up.
            _lazySerializedContent = new Lazy<byte[]>(() =>
            {
                var serializedContent = jsonConverter.Serialize(content);
                return Encoding.UTF8.GetBytes(serializedContent);
            });
        }

        /// <summary>
        /// Returns the cached array itself, so writing into it also changes what later streams and
        /// Length report.
        /// </summary>
        public byte[] GetBytes()
        {
            return SerializedContent;
        }

        public override Stream GetStream()
        {
            return new MemoryStream(SerializedContent);
        }

        /// <summary>
        /// Dropping the Lazy makes Length, GetBytes and GetStream throw NullReferenceException
        /// after disposal.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _lazySerializedContent = null;
            }

            base.Dispose(disposing);
        }
    }
}
