using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.Common.Services
{
    /// <summary>
    /// The service for dealing with the content of a media item
    /// </summary>
    public interface IMediaContentService : IService
    {
        /// <summary>
        /// Creates a zip archive with files from the provided media items
        /// </summary>
        /// <param name="mediaItemIds">Media item ids to include in the archive</param>
        /// <param name="mediaFormatId">Media format id of the files to include in the archive</param>
        /// <returns>Returns the absolute path of the archive file</returns>
        string CreateZipArchive(IEnumerable<int> mediaItemIds, int mediaFormatId);

        /// <summary>
        /// Stores a new file in the Vault
        /// </summary>
        /// <param name="vaultId">The id of the Vault</param>
        /// <param name="uploadFileId">The guid of the uplaod file as return by <see cref="IUploadService.UploadFileContent"/></param>
        /// <param name="filename">The filename the uploaded file</param>
        /// <param name="contentType">The contentType of the uploaded file</param>
        /// <returns>A MediaItem with a default MediaVersion having the the default MediaFormat</returns>
        MediaItem StoreContentInVault(string uploadFileId, string filename, string contentType, int vaultId);

        /// <summary>
        /// Stores a new version from a file
        /// </summary>
        /// <param name="mediaItemId">The id of the MediaItem to create a new version for</param>
        /// <param name="uploadFileId">The guid of the uplaod file as return by <see cref="IUploadService.UploadFileContent"/></param>
        /// <param name="filename">The filename the uploaded file</param>
        /// <param name="contentType">The contentType of the uploaded file</param>
        /// <returns>The newly created MediaVersion</returns>
        MediaVersion StoreContentAsNewVersion(string uploadFileId, string filename, string contentType, int mediaItemId);

        /// <summary>
        /// Publishes a content reference and returns its publishing result as a string.
        /// </summary>
        string PublishMedia(string mediaContentReferenceId, PublishInfo publishInfo);

        /// <summary>
        /// Auxiliary content is stored per version under a key, and the same key is used to delete
        /// it.
        /// </summary>
        void StoreAuxiliaryContent(int versionId, AuxiliaryContent content);
        /// <summary>
        /// uriBase is the base of the URIs in the returned info.
        /// </summary>
        IList<AuxiliaryContentInfo> ListAuxiliaryContent(int versionId, Uri uriBase);
        void DeleteAuxiliaryContent(int versionId, string key);
    }
}
