/*
 * Immutable description of how a caller wants media content delivered: byte range, delivery
 * format, download flag, token lifetime, name and URI. Only the lazily cached Extension changes
 * after construction, which lets the static presets at the bottom be shared by every caller.
 * Equality and hashing are value based.
 */
using System;
using System.IO;
using QuasaRo.Abstractions;

namespace QuasaRo.Core.Common.Data
{
    public class MediaContentRequestParameters
    {
        private string _extension;

        public bool Download { get; }

        public long Offset { get; }

        public long Length { get; }

        public MediaContentRequestFormat RequestFormat { get; }

        public int SasTokenDuration { get; }

        public string Name { get; }

        public Uri Uri { get; }

        /// <summary>
        /// Computed on first read and then cached. A null or blank Name gives an empty string,
        /// while "clip.MP4" gives ".MP4".
        /// </summary>
        public string Extension => _extension ?? (_extension = string.IsNullOrWhiteSpace(Name) ? string.Empty : Path.GetExtension(Name));

        public MediaContentRequestParameters(MediaContentRequestFormat requestFormat = default, long offset = 0, long length = 0, bool download = false, int sasTokenDuration = 0, string name = null, Uri uri = null)
        {
            RequestFormat = requestFormat;
            Offset = offset;
            Length = length;
            Download = download;
            SasTokenDuration = sasTokenDuration;
            Name = name;
            Uri = uri;
        }

        /// <summary>
        /// Compares offset, length, format, download flag, name and URI; SasTokenDuration does not
        /// take part.
        /// </summary>
        protected bool Equals(MediaContentRequestParameters other)
        {
            if (other == null)
            {
                return false;
            }
            // The == on Uri uses Uri's overloaded equality, which compares the addresses rather
            // than the references.
            return Offset == other.Offset && Length == other.Length && RequestFormat == other.RequestFormat && Download == other.Download && string.Equals(other.Name, Name) && other.Uri == Uri;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            // This is a reference check, because the class defines no == operator.
            if (this == obj)
            {
                return true;
            }
            // Subclass instances never equal base instances.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((MediaContentRequestParameters) obj);
        }

        public override int GetHashCode()
        {
            // Combines fields with multiply-by-397 and XOR. A null Name or Uri is skipped rather
            // than mixed in as 0.
            var hashCode = Offset.GetHashCode();
            hashCode = (hashCode*397)^Length.GetHashCode();
            hashCode = (hashCode*397)^Offset.GetHashCode();
            hashCode = (hashCode*397)^(int) RequestFormat;
            hashCode = (hashCode*397)^Convert.ToInt32(Download);
            if (Name != null)
            {
                hashCode = (hashCode*397)^Name.GetHashCode();
            }
            if (Uri != null)
            {
                hashCode = (hashCode*397)^Uri.GetHashCode();
            }
            return hashCode;
        }

        public override string ToString()
        {
            return $"Offset: {Offset}, Length: {Length}, Format: {RequestFormat}, Download: {Download}";
        }

        /// <summary>
        /// Shared preset with all defaults: the default request format, offset and length 0, and no
        /// download.
        /// </summary>
        public static readonly MediaContentRequestParameters Stream = new MediaContentRequestParameters();
        /// <summary>
        /// These presets differ from Stream only in the requested format.
        /// </summary>
        public static readonly MediaContentRequestParameters LocalStream = new MediaContentRequestParameters(requestFormat: MediaContentRequestFormat.LocalStream);
        public static readonly MediaContentRequestParameters UriOrStream = new MediaContentRequestParameters(requestFormat: MediaContentRequestFormat.UriOrStream);
        public static readonly MediaContentRequestParameters UriWithSasToken = new MediaContentRequestParameters(requestFormat: MediaContentRequestFormat.UriWithSasToken);
    }
}
