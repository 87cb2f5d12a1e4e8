/*
 * Abstract base for readable media sources. Subclasses supply Length and GetStream, while this
 * class holds the offset, an optional name, and a total length that falls back to Length until it
 * is set.
 */
using System;
using System.IO;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Common.Data
{
    public abstract class MediaContentSource : IMediaContentSource, IDisposable
    {
        public abstract long Length { get; }
        public abstract Stream GetStream();

        protected bool Disposed { get; private set; }

        private long? _totalLength;

        public long Offset { get; set; }

        public long TotalLength
        {
            // Example: a source with Length 40 reports a TotalLength of 40 until a value such as
            // 100 is assigned.
            get => _totalLength ?? Length;
            set => _totalLength = value;
        }

        /// <summary>
        /// Optional name for the media content source
        /// </summary>
        public string Name { get; set; }

        protected virtual void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }
            Disposed = true;
        }

        public void Dispose()
        {
            Dispose(true);
        }
    }
}
