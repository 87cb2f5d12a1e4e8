/*
 * Converts a media content reference between its database form and the MediaContentReference data
 * object. The media description is held two ways: as a JSON string and as a parsed Media object.
 * Setting either form clears the other, and each getter rebuilds its value from the other form
 * when read. Constructors build the entity from a base content object, from a media version plus
 * format id, or from a MediaContentReference. ToMediaContentReference converts back, including any
 * published references.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Lib.Data;
using MediaContentReference = QuasaRo.Common.Data.MediaContentReference;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaContentReference : MediaContentBase
    {
        /// <summary>
        /// JSON text of the media. While _media is set this field can be out of date, because the
        /// getter reserializes from _media on every read.
        /// </summary>
        private string _mediaInformation;
        /// <summary>
        /// Parsed cache of the media text. Null means the text has not been parsed yet, or that a
        /// new string was assigned.
        /// </summary>
        private Media _media;

        // DB attributes
        public DbMediaVersion MediaVersion { get; set; }
        [DateTimeKind(DateTimeKind.Utc)]
        public DateTime? DateModified { get; set; }
        public string ETag { get; set; }
        public bool Deleted { get; set; }
        public bool RegenerateMedia { get; set; }
        public int? MediaConverterTypeId { get; set; }

        public string MediaInformation
        {
            get
            {
                // While a Media object is held, its serialization wins over the stored string, so
                // changes made to that object show up here.
                if (_media != null)
                    _mediaInformation = JsonConverter.DefaultBaseClass.Serialize(_media);
                return _mediaInformation;
            }
            set
            {
                // Only a different string drops the cached object. Assigning the same text keeps
                // the current Media instance.
                if (_mediaInformation != value)
                {
                    _mediaInformation = value;
                    _media = null;
                }
            }
        }

        public Media Media
        {
            get
            {
                // Parses the text once and caches the result. A null or empty string returns null
                // without calling the deserializer.
                if (_media == null && !string.IsNullOrEmpty(MediaInformation))
                    _media = JsonConverter.DefaultBaseClass.Deserialize<Media>(MediaInformation);
                return _media;
            }
            set
            {
                _media = value;
                // Clearing the text means MediaInformation is rebuilt from this object on its next
                // read. Setting Media to null therefore leaves both forms empty.
                _mediaInformation = null;
            }
        }

        public ICollection<DbPublishedMediaContentReference> PublishedMediaContentReferences { get; set; }

        public string PublishedMediaContentReferenceId { get; set; }

        public Media PublishedMedia { get; set; }
        public DbPublishDetails PublishDetails { get; set; }


        public DbMediaContentReference()
        {
        }

        public DbMediaContentReference(MediaContentBase content) : base(content)
        {
        }

        public DbMediaContentReference(DbMediaVersion mediaVersion, int mediaFormatId)
        {
            // Fails at once on a null version, because its Id and Name are read immediately below.
            if (mediaVersion == null)
                throw new ArgumentNullException("mediaVersion");

            MediaVersion = mediaVersion;
            VersionId = mediaVersion.Id;
            Name = mediaVersion.Name;
            MediaFormatId = mediaFormatId;
        }

        /// <summary>
        /// Copies the scalar fields one by one. Published references and PublishDetails are not
        /// taken from the source.
        /// </summary>
        public DbMediaContentReference(MediaContentReference mediaContentReference)
        {
            MediaContentReferenceId = mediaContentReference.MediaContentReferenceId;
            MediaStorageTypeId = mediaContentReference.MediaStorageTypeId;
            Name = mediaContentReference.Name;
            MediaStorageValue = mediaContentReference.MediaStorageValue;
            MediaStorageId = mediaContentReference.MediaStorageId;
            MediaFormatId = mediaContentReference.MediaFormatId;
            ContentType = mediaContentReference.ContentType;
            DateModified = mediaContentReference.DateModified;
            Deleted = mediaContentReference.Deleted;
            RegenerateMedia = false; // Never allow regeneration to be set via the Save in V4
            ETag = mediaContentReference.ETag;
            VersionId = mediaContentReference.VersionId;
            MediaConverterTypeId = mediaContentReference.MediaConverterTypeId;
            // Assigned through the property setter, so Media is parsed from this string on its
            // first read.
            MediaInformation = mediaContentReference.MediaInformation;
        }

        /// <summary>
        /// Builds a detached data object. MediaInformation is read through its getter, so it
        /// reflects the current Media object if one is held.
        /// </summary>
        public MediaContentReference ToMediaContentReference()
        {
            var mediaContentReference = new MediaContentReference
            {
                ContentType = ContentType,
                DateModified = DateModified,
                VersionId = VersionId,
                Deleted = Deleted,
                ETag = ETag,
                MediaContentReferenceId = MediaContentReferenceId,
                MediaConverterTypeId = MediaConverterTypeId,
                MediaFormatId = MediaFormatId,
                MediaInformation = MediaInformation,
                MediaStorageId = MediaStorageId,
                MediaStorageTypeId = MediaStorageTypeId,
                MediaStorageValue = MediaStorageValue,
                Name = Name
            };
            // A null collection leaves the result's PublishedMediaContentReferences untouched
            // rather than setting it to an empty list.
            if (PublishedMediaContentReferences != null)
            {
                mediaContentReference.PublishedMediaContentReferences = PublishedMediaContentReferences
                    .Select(p => p.ToPublishedMediaContentReference()).ToList();
            }
            return mediaContentReference;
        }
    }
}
