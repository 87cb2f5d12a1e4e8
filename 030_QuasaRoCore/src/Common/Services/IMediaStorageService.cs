using System;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Common.Services;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Interface for handling media storages.
    /// </summary>
    public interface IMediaStorageService : QuasaRo.Common.Services.IMediaStorageService
    {
        /// <summary>
        /// Gets the media storage.
        /// </summary>
        /// <param name="storageTypeId">The storage type id, that the media storage was saved with.</param>
        IMediaStorage GetMediaStorage(int storageTypeId);

        /// <summary>
        /// Gets the media storage type id.
        /// </summary>
        /// <param name="type">The type of media storage type.</param>
        /// <returns>
        /// Null on no match found, otherwise the matching media storage type id.
        /// </returns>
        [Obsolete("QuasaRo supports multiple registrations of media storage types, this method is no longer recommended.")]
        int? GetMediaStorageTypeId(Type type);

        /// <summary>
        /// Replaces the settings string of the storage type with this id.
        /// </summary>
        void UpdateSettings(int mediaStorageTypeId, string settings);
    }
}
