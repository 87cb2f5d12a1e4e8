/*
 * Serializable description of one stored media item: reference id, version, name, format, storage
 * location and content type. The copying constructor goes through CopyFromMediaContentBase. Equals
 * and GetHashCode cover the same eight properties that method copies, so a copy made into an
 * object of the same runtime type compares equal to its source.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Data
{
    [Serializable]
    public abstract class MediaContentBase
    {
        public string MediaContentReferenceId { get; set; }

        public int VersionId { get; set; }

        public string Name { get; set; }

        public int MediaFormatId { get; set; }

        public int? MediaStorageTypeId { get; set; }

        public int? MediaStorageId { get; set; }

        public string MediaStorageValue { get; set; }

        /// <summary>
        /// Null unless both parts are non-empty; id "abc" and name "photo.jpg" give
        /// "abc/photo.jpg". The property is virtual, so subclasses may change the format.
        /// </summary>
        public virtual string MediaKeyAndName
            => string.IsNullOrEmpty(MediaContentReferenceId) || string.IsNullOrEmpty(Name) ? null : $"{MediaContentReferenceId}/{Name}";

        public string ContentType { get; set; }

        protected MediaContentBase()
        {
        }

        protected MediaContentBase(MediaContentBase reference)
        {
            CopyFromMediaContentBase(reference);
        }

        /// <summary>
        /// A null source leaves every property unchanged.
        /// </summary>
        public void CopyFromMediaContentBase(MediaContentBase content)
        {
            if (content == null)
            {
                return;
            }
            MediaContentReferenceId = content.MediaContentReferenceId;
            VersionId = content.VersionId;
            Name = content.Name;
            MediaFormatId = content.MediaFormatId;
            MediaStorageTypeId = content.MediaStorageTypeId;
            MediaStorageId = content.MediaStorageId;
            MediaStorageValue = content.MediaStorageValue;
            ContentType = content.ContentType;
        }

        public override string ToString()
        {
            // Example: "MediaContentBase: abc,3,image/png"; null parts print as empty text.
            return "MediaContentBase: " + MediaContentReferenceId + "," + VersionId + "," + ContentType;
        }

        public bool Equals(MediaContentBase other)
        {
            if (other == null)
            {
                return false;
            }
            // This is a reference comparison, since no == operator is defined on this class.
            if (this == other)
            {
                return true;
            }
            // Different runtime types never compare equal, even when all properties are identical.
            if (GetType() != other.GetType())
            {
                return false;
            }
            // The two-argument Equals is the static object.Equals, so null strings compare without
            // throwing.
            return Equals(other.MediaContentReferenceId, MediaContentReferenceId) && other.VersionId == VersionId
                && Equals(other.Name, Name) && other.MediaFormatId == MediaFormatId
                && other.MediaStorageTypeId.Equals(MediaStorageTypeId) && other.MediaStorageId.Equals(MediaStorageId)
                && Equals(other.MediaStorageValue, MediaStorageValue) && Equals(other.ContentType, ContentType);
        }

        public override bool Equals(object obj)
        {
            // Anything that is not a MediaContentBase becomes null and yields false.
            return Equals(obj as MediaContentBase);
        }

        public override int GetHashCode()
        {
            // Folds each property in with multiply-by-397 and XOR. Unchecked lets the products
            // wrap on overflow, and null members contribute 0.
            unchecked
            {
                var hashCode = (MediaContentReferenceId != null ? MediaContentReferenceId.GetHashCode() : 0);
                hashCode = (hashCode*397)^VersionId;
                hashCode = (hashCode*397)^(Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode*397)^MediaFormatId;
                hashCode = (hashCode*397)^(MediaStorageTypeId != null ? MediaStorageTypeId.Value : 0);
                hashCode = (hashCode*397)^(MediaStorageId != null ? MediaStorageId.Value : 0);
                hashCode = (hashCode*397)^(MediaStorageValue != null ? MediaStorageValue.GetHashCode() : 0);
                hashCode = (hashCode*397)^(ContentType != null ? ContentType.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
