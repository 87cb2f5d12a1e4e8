/*
 * Describes one stored content version of a media item: identifiers, format, storage location,
 * content type, modification date, ETag, deletion flag, converter type and media information, plus
 * its published references. The copy constructor copies every value and gives the copy its own
 * list of published references.
 */
using System;
using System.Collections.Generic;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class MediaContentReference
    {
        public string MediaContentReferenceId
        {
            get;
            set;
        }

        public int VersionId
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        public int MediaFormatId
        {
            get;
            set;
        }

        public int? MediaStorageTypeId
        {
            get;
            set;
        }

        public int? MediaStorageId
        {
            get;
            set;
        }

        public string MediaStorageValue
        {
            get;
            set;
        }

        public string ContentType
        {
            get;
            set;
        }

        /// <summary>
        /// Typed as DateTime rather than DateTimeOffset, so no offset is stored with the value.
        /// </summary>
        public DateTime? DateModified
        {
            get;
            set;
        }

        public string ETag
        {
            get;
            set;
        }

        public bool Deleted
        {
            get;
            set;
        }

        public int? MediaConverterTypeId
        {
            get;
            set;
        }

        public string MediaInformation
        {
            get;
            set;
        }

        /// <summary>
        /// Declared as IList, but the copy constructor always creates a List&lt;T&gt;, whatever
        /// list type the source used.
        /// </summary>
        public IList<PublishedMediaContentReference> PublishedMediaContentReferences
        {
            get;
            set;
        }


        public MediaContentReference()
        {
        }

        /// <summary>
        /// A null source throws ArgumentNullException before any property is set.
        /// </summary>
        public MediaContentReference(MediaContentReference m)
        {
            // Guard clause
            if (m == null)
            {
                throw new ArgumentNullException(nameof(m));
            }

            this.ContentType = m.ContentType;
            this.DateModified = m.DateModified;
            this.Deleted = m.Deleted;
            this.ETag = m.ETag;
            this.MediaContentReferenceId = m.MediaContentReferenceId;
            this.MediaConverterTypeId = m.MediaConverterTypeId;
            this.MediaFormatId = m.MediaFormatId;
            this.MediaInformation = m.MediaInformation;
            this.VersionId = m.VersionId;
            this.MediaStorageId = m.MediaStorageId;
            this.MediaStorageTypeId = m.MediaStorageTypeId;
            this.MediaStorageValue = m.MediaStorageValue;
            this.Name = m.Name;
            // The list itself is new, so adding or removing entries on one side does not affect
            // the other, but the elements are the same objects; a null list stays null.
            if (m.PublishedMediaContentReferences != null)
            {
                this.PublishedMediaContentReferences = new List<PublishedMediaContentReference>(m.PublishedMediaContentReferences);
            }
        }
    }
}
