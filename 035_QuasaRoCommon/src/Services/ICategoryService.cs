/*
 * Category operations: list all, search with a CategoryQuery, delete by id, and save, which hands
 * a Category back to the caller.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Common.Services
{
    public interface ICategoryService : IService
    {
        IList<Category> GetCategories();
        IList<Category> Find(CategoryQuery q);
        Category Save(Category category);
        void Delete(int categoryId);        
    }
}
