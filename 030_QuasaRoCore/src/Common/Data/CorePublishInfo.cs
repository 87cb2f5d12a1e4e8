/*
 * Value object identifying a publishing source and its details, compared by both fields so that
 * equal instances also hash alike.
 */
using System;

namespace QuasaRo.Core.Common.Data
{
    public class CorePublishInfo : IEquatable<CorePublishInfo>
    {
        public int PublishingSourceId { get; set; }

        public string PublishDetails { get; set; }

        public bool Equals(CorePublishInfo other)
        {
            if (other == null)
            {
                return false;
            }
            if ((object) this == other)
            {
                return true;
            }
            return PublishingSourceId == other.PublishingSourceId && PublishDetails == other.PublishDetails;
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            if ((object) this == obj)
            {
                return true;
            }
            // The exact runtime type must match, so a derived instance never equals a plain
            // CorePublishInfo through this overload.
            if (obj.GetType() != GetType())
            {
                return false;
            }
            return Equals((CorePublishInfo) obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: id 2 with null details hashes to 2*397 ^ 0 = 794; unchecked lets large
                // ids wrap instead of throwing.
                return (PublishingSourceId*397)^(PublishDetails != null ? PublishDetails.GetHashCode() : 0);
            }
        }
    }
}
