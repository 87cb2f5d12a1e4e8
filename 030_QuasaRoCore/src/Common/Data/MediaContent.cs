/*
 * Disposable media content that records whether Dispose was called, for subclasses to check.
 */
using System;

namespace QuasaRo.Core.Common.Data
{
    public abstract class MediaContent : MediaContentBase, IDisposable
    {
        protected bool Disposed { get; private set; }

        protected MediaContent()
        {
        }

        protected MediaContent(MediaContentBase reference) : base(reference)
        {
        }

        public void Dispose()
        {
            Dispose(true);
        }

        /// <summary>
        /// Disposed becomes true only when disposing is true, and repeated calls keep it true.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                Disposed = true;
            }
        }
    }
}
