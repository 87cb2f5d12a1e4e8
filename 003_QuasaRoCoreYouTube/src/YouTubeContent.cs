/*
 * Represents a video already stored on YouTube, built from a stored media reference. The
 * constructor rejects a null reference or one without a stored video id. It then copies the
 * content type and id, and points RedirectUrl at the YouTube embed page for that id.
 */
using System;
using System.Diagnostics.CodeAnalysis;

using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.YouTube
{
    public class YouTubeContent : ExternalMediaContent
    {
        [Obsolete("Use QuasaRo.Common.Html.YouTubeRenderer.YouTubeContentType instead")]
        public const string YouTubeContentType = "video/YouTube";

        [SuppressMessage("Microsoft.Design", "CA1062:ValidateArgumentsOfPublicMethods", MessageId = "1", Justification = "Checked with custom error")]
        public YouTubeContent(DbMediaContentReference reference)
        {
            if (reference == null)
            {
                throw new ArgumentNullException("reference");
            }

            // The id is required because the redirect URL is built from it; for id abc123 the URL
            // ends in "/embed/abc123".
            if (string.IsNullOrEmpty(reference.MediaStorageValue))
            {
                throw new ArgumentException("reference.MediaStorageValue can not be null or empty", "reference");
            }

            ContentType = reference.ContentType;
            MediaStorageValue = reference.MediaStorageValue;
            RedirectUrl = "http://www.youtube.com/embed/" + reference.MediaStorageValue;
        }
    }
}
