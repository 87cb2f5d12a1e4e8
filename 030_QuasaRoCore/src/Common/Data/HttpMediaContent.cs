/*
 * Base for media content served over HTTP. It adds caching validators (ETag, LastModified) and
 * cache hints, filled either from another HTTP content or from a stored content reference.
 */
using System;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
    public abstract class HttpMediaContent : MediaContent
    {
        public string ETag { get; set; }
        public DateTime LastModified { get; set; }

        public TimeSpan? CacheTimeout { get; set; }

        public string CacheControl { get; set; }

        protected HttpMediaContent()
        {
        }

        /// <summary>
        /// Copies ETag, LastModified and CacheTimeout after the base copy; CacheControl is not
        /// copied.
        /// </summary>
        protected HttpMediaContent(HttpMediaContent httpMediaContent) : base(httpMediaContent)
        {
            if (httpMediaContent != null)
            {
                ETag = httpMediaContent.ETag;
                LastModified = httpMediaContent.LastModified;
                CacheTimeout = httpMediaContent.CacheTimeout;
            }
        }

        protected HttpMediaContent(DbMediaContentReference reference) : base(reference)
        {
            if (reference != null)
            {
                ContentType = reference.ContentType;
                // Falls back to the current local time when the reference has no modification
                // date.
                LastModified = reference.DateModified ?? DateTime.Now;
                ETag = reference.ETag;
            }
        }
    }
}
