using System;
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
    public interface ICrudRepository<T, in TKey> : ICrudRepositoryBase<T, TKey>
        where T : class, IItem<TKey>
    {
        /// <summary>
        /// Creates new entity into database.
        /// </summary>
        /// <param name="item">Entity to create.</param>
        void Create(T item);

        /// <summary>
        /// Async create new entity into database.
        /// </summary>
        /// <param name="item">Entity.</param>
        Task CreateAsync(T item);

        /// <summary>
        /// Async gets all entities from database.
        /// </summary>
        /// <returns>All entities of type.</returns>
        Task<List<T>> GetAllAsync();

        /// <summary>
        /// Async gets entities with specified conditions.
        /// </summary>
        /// <param name="id">Entity ID.</param>
        /// <returns>Entity found or null.</returns>
        Task<T> GetByIdAsync(TKey id);

        /// <summary>
        /// Updates entity in database.
        /// </summary>
        /// <param name="item">Entity to update.</param>
        void Update(T item);

        /// <summary>
        /// Async updates entity in database.
        /// </summary>
        /// <param name="item">Entity.</param>
        Task UpdateAsync(T item);

        /// <summary>
        /// Updates entity with given identifier.
        /// </summary>
        /// <param name="id">Identifier of entity.</param>
        /// <param name="updateAction">Delegate to execute on entity.</param>
        /// <returns>Updated entity.</returns>
        T Update(TKey id, Func<T, bool> updateAction);

        /// <summary>
        /// Async updates entity with given identifier.
        /// </summary>
        /// <param name="id">Identifier of entity.</param>
        /// <param name="updateAction">Delegate to execute on entity.</param>
        Task<T> UpdateAsync(TKey id, Func<T, bool> updateAction);
    }
}
