using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DataAccess;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// This MetadataService interface defines the functions for analysing and saving metadata of media.
    /// </summary>
    public interface IMetadataService : QuasaRo.Common.Services.IService
    {
        /// <summary>
        /// Analyses the supplied <see cref="QuasaRo.Core.Common.DbEntities.DbMediaItem">media item</see> and associated content for metadata and  saves the values to the <see cref="QuasaRo.Core.Common.DbEntities.DbMetadata">db Metadata</see> table
        /// </summary>
        /// <param name="mediaItem"></param>
        /// <param name="content">Represents a deserialized version of a saved reference.</param>
        [System.Obsolete("Use AnalyzeAndSaveMetadata(DbMediaVersion, MediaContent) instead")]
        void AnalyseAndSaveMetadata(DbMediaItem mediaItem, MediaContent content);
        
        /// <summary>
        /// Analyzes the content of a version for metadata and saves it. This replaces the overload
        /// that takes a DbMediaItem.
        /// </summary>
        void AnalyzeAndSaveMetadata(DbMediaVersion mediaVersion, MediaContent content);

        /// <summary>
        /// If the media content reference for the original format contains more than the required minimum amount of media information
        /// (currently more than the publish identifier, content length and content type) the saved information is reused instead of generating
        /// the media information all over again.
        /// 
        /// In some cases generating the media information for an image need to call external libraries which may fail in some circumstances, so if such information already
        /// are known is should preferably reused.
        /// </summary>
        /// <param name="originalReference"></param>
        /// <param name="publishIdentifier"></param>
        [System.Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo) instead")]
        void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, string publishIdentifier);
        /// <summary>
        /// The extra flag decides whether the publish info is ignored.
        /// </summary>
        [System.Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo) instead")]
        void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo,bool ignorePublishInfo);
        /// <summary>
        /// Kept for callers that pass PublishInfo; use the CorePublishInfo overload instead.
        /// </summary>
        [System.Obsolete("Use void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference, CorePublishInfo) instead")]
        void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference, PublishInfo publishInfo);
        /// <summary>
        /// The current overload. It reuses the media information already saved on the reference
        /// when there is more than the minimum, as described above.
        /// </summary>
        void EnsureMediaInformationInOriginalMediaContentReference(DbMediaContentReference originalReference,CorePublishInfo publishInfo);
        /// <summary>
        /// Saves or updates one or many metadata.
        /// </summary>
        /// <param name="metadata">The metadata list.</param>
        void SaveMetadata(IList<DbMetadata> metadata);
        
        /// <summary>
        /// Get the metadata.
        /// </summary>
        /// <param name="versionId">The version id.</param>
        /// <param name="metadataDefinitionId">The metadata definition id.</param>
        DbMetadata GetMetadata(int versionId, int metadataDefinitionId);
    }
}
