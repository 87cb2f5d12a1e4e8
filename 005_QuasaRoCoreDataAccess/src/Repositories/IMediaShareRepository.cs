using QuasaRo.Core.Common.DbEntities;
using System.Collections.Generic;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository class for media share.
    /// </summary>
    public interface IMediaShareRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Creates new database entity.
        /// </summary>
        /// <param name="mediaShare">Model.</param>
        /// <returns>The id of created entity.</returns>
        IList<int> Create(DbMediaShare mediaShare);

        /// <summary>
        /// Updates existing database entity.
        /// </summary>
        /// <param name="mediaShare">Model.</param>
        void Update(DbMediaShare mediaShare);

        /// <summary>
        /// Gets the media share with given identifier.
        /// </summary>
        /// <param name="mediaShareId">Media share Id.</param>
        /// <returns>Media share with given id from the database.</returns>
        DbMediaShare Get(string mediaShareId);

        /// <summary>
        /// Gets the media share with given identifiers.
        /// </summary>
        /// <param name="mediaShareIds">Media share Ids.</param>
        /// <returns>Media shares with given id from the database.</returns>
        IEnumerable<DbMediaShare> Get(IEnumerable<string> mediaShareIds);

        /// <summary>
        /// Deletes database entity with given id.
        /// </summary>
        /// <param name="mediaShareId">Id of the entity to delete.</param>
        void Delete(string mediaShareId);

        /// <summary>
        /// Deletes expired shares.
        /// </summary>
        /// <returns>Ids of media that should have share_id removed</returns>
        List<int> CleanupShares();
    }
}
