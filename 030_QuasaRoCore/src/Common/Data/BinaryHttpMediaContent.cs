/*
 * Binary HTTP media content that owns an IMediaContentSource holding the bytes, plus a download
 * flag, and releases the source when it is disposed.
 */
using System;
using QuasaRo.Abstractions;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public class BinaryHttpMediaContent : HttpMediaContent
    {
        public bool Download { get; set; }

        public IMediaContentSource ContentSource { get; set; }

        public BinaryHttpMediaContent()
        {
        }

        public BinaryHttpMediaContent(DbMediaContentReference reference, IMediaContentSource contentSource) : base(reference)
        {
            ContentSource = contentSource;
        }

        /// <summary>
        /// A copy shares the same ContentSource object, so disposing either copy disposes the
        /// source the other one still points to. A null argument leaves both fields at their
        /// defaults.
        /// </summary>
        public BinaryHttpMediaContent(BinaryHttpMediaContent content) : base(content)
        {
            if (content != null)
            {
                Download = content.Download;
                ContentSource = content.ContentSource;
            }
        }

        /// <summary>
        /// Returns early once disposed, then releases and clears the source before the base class
        /// cleans up.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (Disposed)
            {
                return;
            }

            if (disposing)
            {
                ContentSource?.Dispose();
                ContentSource = null;
            }

            base.Dispose(disposing);
        }
    }
}
