using System.Collections.Generic;
using QuasaRo.Abstractions;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.DataAccess;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Note!!! In QuasaRo 3.2.1 this interface has changed significantly, and some methods are no longer supported.
    /// </summary>
    public interface IMediaContentService : QuasaRo.Common.Services.IMediaContentService
    {
        /// <summary>
        /// Gets the media reference with the given reference id from the database, or creates it if one doesn't
        /// exist, based on the media item details of the pMediaItemID id and on the pMediaFormatID id.
        /// </summary>
        /// <param name="mediaItemId">The id of the media item that this reference is supposed to point to.</param>
        /// <param name="mediaFormatId">The id of the media format that this reference is supposed to show content in.</param>
        /// <returns>The media content reference.</returns>
        [System.Obsolete("Use GetOrCreateMediaContentReference(int mediaItemId,int mediaFormatId,string publishIdentifier) instead.")]
        DbMediaContentReference GetOrCreateMediaContentReference(int mediaItemId, int mediaFormatId);
        
        /// <summary>
        /// Gets the media reference with the given reference id from the database, or creates it if one doesn't
        /// exist, based on the media item details of the pMediaItemID id and on the pMediaFormatID id and optional checksum.
        /// </summary>
        /// <param name="mediaItemId">The id of the media item that this reference is supposed to point to.</param>
        /// <param name="mediaFormatId">The id of the media format that this reference is supposed to show content in.</param>
        /// <param name="publishIdentifier">The publish identifier.</param>
        /// <returns>The media content reference.</returns>
        [System.Obsolete("Use GetOrCreateMediaVersionContentReference instead")]
        DbMediaContentReference GetOrCreateMediaContentReference(int mediaItemId, int mediaFormatId, string publishIdentifier);

        /// <summary>
        /// Kept for callers that pass a plain publish identifier. New code should use the overload
        /// that takes CorePublishInfo.
        /// </summary>
        [System.Obsolete("Use DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, PublishInfo publishInfo) instead")]
        DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, string publishIdentifier);

        /// <summary>
        /// Gets the media reference with the given reference id from the database, or creates it if one doesn't
        /// exist, based on the media item details of the pMediaItemID id and on the pMediaFormatID id and optional checksum.
        /// </summary>
        /// <param name="versionId">The version for which this reference is supposed to be a reference.</param>
        /// <param name="mediaFormatId">The id of the media format that this reference is supposed to show content in.</param>
        /// <param name="publishInfo">The publish information.</param>
        /// <returns>The media content reference.</returns>
        [System.Obsolete("Use GetOrCreateMediaVersionContentReference(int, int, CorePublishInfo) instead")]
        DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, PublishInfo publishInfo);

        /// <summary>
        /// Gets or creates the content reference for a version and format. This is the current
        /// overload; the other overloads are obsolete.
        /// </summary>
        DbMediaContentReference GetOrCreateMediaVersionContentReference(int versionId, int mediaFormatId, CorePublishInfo publishInfo);

        /// <summary>
        /// Returns the original content references that have no storage assigned yet.
        /// </summary>
        [System.Obsolete("This method will be removed in next major version, Use IMediaVersionRepository.FindByState instead.")]
        List<DbMediaContentReference> GetOriginalMediaContentReferencesNotAssignedToStore();

        /// <summary>
        /// Returns the original content references that have a storage assigned but are not yet
        /// marked as stored.
        /// </summary>
        [System.Obsolete("This method will be removed in next major version, Use IMediaVersionRepository.FindByState instead.")]
        IList<DbMediaContentReference> GetOriginalMediaContentReferencesAssignedToStoreButNotMarkedAsStored();
        
        /// <summary>
        /// Checks the db for media formats that have been flagged to be removed, those who are
        /// found will have their content graphically removed from their respective storage, and have
        /// their media content references removed from the db.
        /// Any media item that had one of these media formats as its primary format will have an
        /// indication set that the media format's conversion data should be deleted, and if the item
        /// has a non-zero filesize, that a new conversion should be started.
        /// </summary>
        void CleanUpDeletedContent();

        /// <summary>
        /// Reads a byte range of the content. offset is where the range starts and length is how
        /// many bytes it holds.
        /// </summary>
        MediaContent GetMediaContentById(string mediaContentReferenceId, long offset, long length);

        /// <summary>
        /// Gets a specific media content.
        /// Note that this operation will perform checksum validation on the underlying data when done.
        /// </summary>
        /// <param name="publishedmediaContentReferenceId"></param>
        /// <param name="parameters"></param>
        MediaContent GetPublishedMediaContent(string publishedmediaContentReferenceId, MediaContentRequestParameters parameters);

        /// <summary>
        /// Gets a specific media content.
        /// </summary>
        /// <param name="reference">The reference </param>
        /// <param name="parameters">Optional parameters</param>
        /// <returns></returns>
        MediaContent GetMediaContent(DbMediaContentReference reference, MediaContentRequestParameters parameters);

        /// <summary>
        /// Stores the actual content of a media reference, modifies the <see cref="DbMediaContentReference"/> referenced in <paramref name="content"/>
        /// </summary>
        /// <param name="reference">The reference.</param>
        /// <param name="content">The media content.</param>
        void StoreContent(DbMediaContentReference reference, MediaContent content);

        /// <summary>
        /// Stores extra content that goes with the reference, separate from the main content that
        /// StoreContent writes.
        /// </summary>
        void StoreAuxiliaryContent(DbMediaContentReference reference, AuxiliaryContent content);

        /// <summary>
        /// Lookup lookupExtensions for content type
        /// </summary>
        /// <param name="contentType">The content type you want to find the lookupExtensions for; eg ","</param>
        /// <returns>The extensions registered for the content type.</returns>
        IList<string> LookupExtensions(string contentType);

        /// <summary>
        /// Lookup lookupExtensions for content type.
        /// </summary>
        /// <param name="extension">Extension to look up, including the period, i.e. ".jpg"</param>
        /// <returns>The content type registered for the extension.</returns>
        string LookupContentType(string extension);

        /// <summary>
        /// Returns the references that match the query.
        /// </summary>
        List<DbMediaContentReference> FindMediaContentReferences(FindMediaContentReferenceQuery query);

        /// <summary>
        /// Adds a new reference; use UpdateReference for one that already exists.
        /// </summary>
        void Create(DbMediaContentReference mcRef);
        void UpdateReference(DbMediaContentReference reference);
        /// <summary>
        /// Saves the changes to content that has already been stored.
        /// </summary>
        void UpdateStoredContent(MediaContent content);

        /// <summary>
        /// Gets a reference by its string id.
        /// </summary>
        DbMediaContentReference GetDbMediaContentReference(string mediaContentReferenceId);

        // get Media content reference, or if not exist; create new one
        DbMediaContentReference GetOriginalMediaContentReference(int versionId);
        /// <summary>
        /// Builds a zip archive for the key. range selects part of the archive and name is the
        /// archive name.
        /// </summary>
        BinaryHttpMediaContent GetZipArchiveContent(string key, Range range, string name);
        /// <summary>
        /// Gets a published reference by its string id.
        /// </summary>
        DbPublishedMediaContentReference GetDbPublishedMediaContentReference(string publishedMediaContentReferenceId);
        /// <summary>
        /// Analyzes uploaded content and updates the reference with the result.
        /// </summary>
        void AnalyzeAndUpdateUploadedMedia(DbMediaContentReference mcRef, IUpload upload, UploadContentId uploadContentId, BinaryHttpMediaContent cont);
    }
}
