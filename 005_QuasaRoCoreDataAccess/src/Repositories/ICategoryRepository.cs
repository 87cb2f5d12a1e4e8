using System.Collections.Generic;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Repositories
{
    /// <summary>
    /// Defines repository interface for category.
    /// </summary>
    public interface ICategoryRepository : IIvRepositoryBase
    {
        /// <summary>
        /// Gets three levels of categories in a flat list. Useful for autocomplete.
        /// </summary>
        IList<DbCategory> GetThreeLevelsOfCategories();
        /// <summary>
        /// Deletes the given category with children categories.
        /// </summary>
        void Delete(int categoryId);
        /// <summary>
        /// Creates the specified category.
        /// </summary>
        void Create(DbCategory category);
        /// <summary>
        /// Updates the given category.
        /// </summary>
        void Update(DbCategory category);
        /// <summary>
        /// Gets an <see cref="DbCategory"/> with the specified id.
        /// </summary>
        /// <param name="categoriesId">The id of the category.
        /// </param>
        /// <returns>
        /// Category with the <paramref name="categoriesId"/> from the system.
        /// </returns>
        DbCategory Get(int categoriesId, bool populateChildren);

        /// <summary>
        /// Saves the categories for the media item.
        /// </summary>
        /// <param name="categories">
        /// Categories to save for the media item.
        /// </param>
        /// <param name="mediaItemId">
        /// Id of the media item for which the categories are saved for.
        /// </param>
        void SaveCategoryForMediaItem(ICollection<int> categories, int mediaItemId);

        /// <summary>
        /// Resolves if category has media item with it
        /// </summary>
        /// <param name="categoryId">categoryId for lookup</param>
        /// <returns>has category media items</returns>
        bool IsCategoryInUse(int categoryId);
    }
}
