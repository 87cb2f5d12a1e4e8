using System.Collections.Generic;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Controls which additional data is populated on the <see cref="MediaItem"/> instance.
    /// </summary>
    /// <remarks>
    /// Always remember to create copy-constructors when adding fields!
    /// </remarks>
    [System.Serializable]
    public class MediaItemPopulationQuery : System.ICloneable
    {
        private List<MediaFormatBase> _mediaConversions;
        private List<MetadataQuery> _metadata;

        /// <summary>
        /// Contains information to what dimensions media is needed.
        /// If null no additional info is fetched.
        /// </summary>
        /// <remarks>
        /// Never returns null.
        /// </remarks>
        public List<MediaFormatBase> MediaFormats { get { return _mediaConversions ?? (_mediaConversions = new List<MediaFormatBase>()); } set { _mediaConversions = value; } }


        /// <summary>
        /// Query for metadata.
        /// If null no metadata is fetched.
        /// </summary>
        /// <remarks>
        /// Never returns null.
        /// </remarks>
        public List<MetadataQuery> Metadata { get { return _metadata ?? (_metadata = new List<MetadataQuery>()); } set { _metadata = value; } }

        /// <summary>
        /// Indicates if categories are fetched.
        /// </summary>
        public bool Categories { get; set; }


        /// <summary>
        /// Indicates if agreements are fetched.
        /// </summary>
        public bool Agreements { get; set; }


        /// <summary>
        /// Indicates if download token is generated
        /// </summary>
        public bool CanBeDownloaded { get; set; }

        /// <summary>
        /// If this starts with "product_" the purpose of the call is to produce data for rendering an image.
        /// Several values can be inserted using the '*' separator. For example product_inline* metaxt*category
        /// </summary>
        public string Language { get; set; }

        /// <summary>
        /// When true, The response will contain no Html. Instead output data will be returned in the form of dynamic attributes.
        /// <see cref="MediaItem.PublishedUris"/>
        /// </summary>
        public bool DisableHtml { get; set; }

        /// <summary>
        /// The variables are used only in frame-level caching case. Not used by WCF client.
        /// </summary>
        public PublishInfo PublishInfo { get; set; }

        /// <summary>
        /// The frame-level caching. Boolean used to indicate that requester wants to get publish information for the request.
        /// </summary>
        public bool PublishInformation { get; set; }

        /// <summary>
        /// If true, the media access will be loaded
        /// </summary>
        public bool Access { get; set; }

        [System.Obsolete("Already populated on MediaItem.State. Use (State&AssetStates.MediaShared)==AssetStates.MediaShared instead")]
        public bool Shared { get; set; }


        /// <summary>
        /// Populates <see cref="MediaItem.VersionId"/>.
        /// </summary>
        public bool DuplicateVersionId { get; set; }
        /// <summary>
        /// Flag copied by the copy constructor; any new field must be added there too or clones
        /// will drop it.
        /// </summary>
        public bool MediaVersion { get; set; }

        /// <summary>
        /// Populates <see cref="MediaItem.PublishInformation"/>.
        /// </summary>
        public bool PublishDetails { get; set; }

        /// <summary>
        /// Indicates if the storage information of the media is fetched.
        /// </summary>
        public bool StorageInformation { get; set; }

        public MediaItemPopulationQuery() { }

        /// <summary>
        /// Copy constructor. The null checks never fire because the getters always return a list;
        /// each format and metadata query is cloned one by one so the copy does not share them.
        /// </summary>
        protected MediaItemPopulationQuery(MediaItemPopulationQuery i)
        {
            if (i.MediaFormats != null)
            {
                MediaFormats = new List<MediaFormatBase>();
                foreach (MediaFormatBase mediaFormat in i.MediaFormats)
                {
                    MediaFormats.Add(mediaFormat.Clone());
                }
            }
            if (i.Metadata != null)
            {
                Metadata = new List<MetadataQuery>();
                foreach (var metadataQuery in i.Metadata)
                {
                    Metadata.Add(metadataQuery.Clone());
                }
            }
            Categories = i.Categories;
            Agreements = i.Agreements;
            CanBeDownloaded = i.CanBeDownloaded;
            Language = i.Language;
            DisableHtml = i.DisableHtml;
            // PublishInfo is copied by reference, so both copies refer to the same object.
            PublishInfo = i.PublishInfo;
            PublishInformation = i.PublishInformation;
            PublishDetails = i.PublishDetails;
            DuplicateVersionId = i.DuplicateVersionId;
            Access = i.Access;
            // Copies the obsolete flag so a clone keeps what the caller set.
            Shared = i.Shared;
            MediaVersion = i.MediaVersion;
            StorageInformation = i.StorageInformation;
        }

        /// <summary>
        /// The explicit interface method forwards to the typed Clone, so ICloneable callers get the
        /// same deep copy of formats and metadata.
        /// </summary>
        object System.ICloneable.Clone()
        {
            return Clone();
        }

        public MediaItemPopulationQuery Clone()
        {
            return new MediaItemPopulationQuery(this);
        }
    }
}
