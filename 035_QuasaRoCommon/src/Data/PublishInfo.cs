using System;
using QuasaRo.Common.Serialization;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Who publishes media (the publishing source's identifier) and details of where, as JSON.
    /// Two instances with the same identifier and details are equal, so a copy that came over the
    /// wire (a blank identifier stands for none) still compares equal to <see cref="Empty"/>, and so does null (never set).
    /// </summary>
    [Serializable]
    public class PublishInfo : IEquatable<PublishInfo>
    {
        /// <summary>
        /// Publishes nothing.
        /// </summary>
        public static readonly PublishInfo Empty = new PublishInfo();

        public string PublishIdentifier { get; set; }

        /// <summary>
        /// The publish details data serialised with JsonConverter.Default; null when none.
        /// </summary>
        public string PublishDetails { get; set; }

        public PublishInfo()
        {
        }

        /// <summary>
        /// Internal, so that callers outside this assembly passing a null second argument bind to
        /// the details-data constructor without ambiguity.
        /// </summary>
        internal PublishInfo(string publishIdentifier, string publishDetails)
        {
            PublishIdentifier = publishIdentifier;
            PublishDetails = publishDetails;
        }

        public PublishInfo(string publishIdentifier, IUserPublishDetailsData publishDetails)
            : this(publishIdentifier, publishDetails == null ? null : JsonConverter.Default.Serialize(publishDetails))
        {
        }

        public bool Equals(PublishInfo other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            return (PublishIdentifier ?? "") == (other.PublishIdentifier ?? "") && PublishDetails == other.PublishDetails;
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as PublishInfo);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                return ((PublishIdentifier ?? "").GetHashCode() * 397) ^ (PublishDetails?.GetHashCode() ?? 0);
            }
        }

        /// <summary>
        /// A PublishInfo never set (null) publishes nothing, so it compares equal to <see cref="Empty"/>.
        /// </summary>
        public static bool operator ==(PublishInfo left, PublishInfo right)
        {
            return (left ?? Empty).Equals(right ?? Empty);
        }

        public static bool operator !=(PublishInfo left, PublishInfo right)
        {
            return !(left == right);
        }
    }
}
