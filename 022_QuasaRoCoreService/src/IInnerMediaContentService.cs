/*
 * Internal contract extending IMediaContentService with operations on DbMediaContentReference
 * rows: building a per-version dictionary of references for a set of formats and publish context,
 * filling original and converted media information, creating Media objects, storing published
 * information, removing content, and making sure content or converted indexed formats exist. Most
 * members take a CorePublishInfo, so the same reference operations serve published and unpublished
 * content.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Common.Storage;

namespace QuasaRo.Core.Service
{
    internal interface IInnerMediaContentService : IMediaContentService, IServiceBase
    {
        Dictionary<int, List<DbMediaContentReference>> GetOrCreateMediaContentReferenceDictionary(IList<DbMediaVersion> mediaVersions, IEnumerable<MediaFormatBase> mediaFormats, CorePublishInfo publishInfo, bool ignorePublishInfoForOriginal);

        void PopulateOriginalMediaInformation(DbMediaContentReference reference, IMediaStorage mediaStorage, IList<DbMetadata> dbMetadatas, CorePublishInfo publishInfo);

        void PopulateConvertedMediaInformation(DbMediaContentReference reference, Media originalInformation, IMediaConverterBase converter, IMediaFormat format, CorePublishInfo publishInfo);

        Media CreateMediaInformation(DbMediaContentReference mref, MediaFormatBase format, FindContext findContext);

        Media CreateMediaInformation(DbMediaContentReference mref, MediaFormatBase format, CorePublishInfo publishInfo, Uri mediaBaseUri);

        /// <summary>
        /// Obsolete overload; the one below also takes a CorePublishInfo and a media base URL.
        /// </summary>
        [Obsolete("Use RenderMediaDisplayInformation(Media,int,PublishInfo,string) instead")]
        void RenderMediaDisplayInformation(Media media, int versionId);

        void RenderMediaDisplayInformation(Media media, int versionId, CorePublishInfo publishInfo, string mediaBaseUrl);

        void StorePublishedMediaInformation(DbMediaContentReference mediaContentReference, CorePublishInfo publishInfo);

        /// <summary>
        /// updateAction is optional and defaults to null.
        /// </summary>
        void RemoveMediaContent(DbMediaContentReference reference, Action<DbMediaContentReference> updateAction  = null);

        bool IsContentUnique(MediaContentBase reference);

        /// <summary>
        /// reference is passed by ref, so an implementation may replace the caller's variable with
        /// a different object.
        /// </summary>
        void EnsureContentIsCreated(ref DbMediaContentReference reference, MediaContentRequestParameters parameters);
        int EnsureIndexedFormatsAreConverted(int[] mediaItemId, ICancellationToken cancellationToken);
        DbMediaContentReference GetMediaVersionContentReference(int versionId, int mediaFormatId, CorePublishInfo publishInfo);
        /// <summary>
        /// Gets or creates the unpublished content reference of a version and format.
        /// </summary>
        DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId);
    }
}
