using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Services
{
    /// <summary>
    /// Core version operations on DbMediaVersion records.
    /// </summary>
    public interface IMediaVersionService : QuasaRo.Common.Services.IMediaVersionService
    {
        /// <summary>
        /// Gets a specific media item
        /// </summary>
        /// <param name="versionId">The version.</param>
        /// <returns></returns>
        DbMediaVersion GetMediaVersion(int versionId);

        /// <summary>
        /// Gets several versions in one call; each id in the list is a version id.
        /// </summary>
        IList<DbMediaVersion> GetMediaVersions(List<int> versionId);

        /// <summary>
        /// Set a specific <see cref="MediaItemStates"/> on the version and notifies MediaItem
        /// </summary>
        /// <param name="versionId">The version.</param>
        /// <param name="state">The states.</param>
        [System.Obsolete("Use AddState or IMediaVersionRepository.RemoveState instead")]
        void SetState(int versionId, MediaItemStates state);

        /// <summary>
        /// Adds the state to the version without clearing any other state.
        /// </summary>
        void AddState(int versionId, MediaItemStates state);

        /// <summary>
        /// Clears only the given state on the version.
        /// </summary>
        void RemoveState(int versionId, MediaItemStates state);
    }
}
