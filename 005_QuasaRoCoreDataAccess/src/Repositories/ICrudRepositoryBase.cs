using System.Collections.Generic;
using System.Threading.Tasks;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines base repository for all entities.
    /// </summary>
    /// <typeparam name="T">Entity type.</typeparam>
    /// <typeparam name="TKey">Identity key type.</typeparam>
    public interface ICrudRepositoryBase<T, in TKey> : IIvRepositoryBase
        where T : class, IItem<TKey>
    {
        /// <summary>
        /// Deletes entity from database.
        /// </summary>
        /// <param name="id">Entity id.</param>
        bool Delete(TKey id);

        /// <summary>
        /// Async delete entity from database.
        /// </summary>
        /// <param name="id">Entity ID.</param>
        Task<bool> DeleteAsync(TKey id);

        /// <summary>
        /// Deletes all entities.
        /// </summary>
        void DeleteAll();

        /// <summary>
        /// Async deletes all entities.
        /// </summary>
        Task DeleteAllAsync();

        /// <summary>
        /// Gets all entities from database.
        /// </summary>
        /// <returns>All entities of type.</returns>
        List<T> GetAll();

        /// <summary>
        /// Gets entities with specified conditions.
        /// </summary>
        /// <param name="id">Entity ID.</param>
        /// <returns>Entity found or null.</returns>
        T GetById(TKey id);
    }
}
