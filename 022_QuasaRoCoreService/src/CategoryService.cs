/*
 * Reads, filters, saves and deletes categories. Reads come from CategoryRepository, and
 * GetCategories loads three levels of the category tree. Find picks one repository query from the
 * filter's Id and ParentId and can then mark each result with whether the category is in use. Save
 * and Delete require the CategoryAdministrator role, and updates and deletes also queue a search
 * reindex of the category's assets.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;

namespace QuasaRo.Core.Service
{
    class CategoryService : ServiceBase, QuasaRo.Common.Services.ICategoryService
    {
        public CategoryService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
        {
        }

        public virtual IList<Category> GetCategories()
        {
            var dbCategories = this.CategoryRepository.GetThreeLevelsOfCategories();
            if (dbCategories == null) return null;
            return dbCategories.ToCategoryList();
        }

        public virtual IList<Category> Find(CategoryQuery q)
        {
            // With no query, or with neither Filter nor Populate set, the unfiltered list is
            // returned as it is, which may be null.
            if (q == null || q.Filter == null && q.Populate == null)
            {
                return this.GetCategories();
            }

            IList<Category> categories = null;

            if (q.Filter == null)
            {
                categories = this.GetCategories().ToList();
            }
            else
            {
                // When Id and ParentId are both positive, the category with that Id is fetched
                // (into parentDbCat) and returned only if its parent is ParentId; otherwise the
                // result is empty.
                if (q.Filter.Id.HasValue && q.Filter.Id.Value > 0 && q.Filter.ParentId.HasValue && q.Filter.ParentId > 0)
                {
                    // Query for child of parent
                    var parentDbCat = this.CategoryRepository.Get(q.Filter.Id.Value, true);
                    if (parentDbCat != null && parentDbCat.ParentCategoryId == q.Filter.ParentId.Value)
                    {
                        categories = new List<Category>() { parentDbCat.ToCategory() };
                    }
                }
                else if (q.Filter.Id.HasValue && q.Filter.Id.Value > 0)
                {
                    // A single category
                    var dbCategory = this.CategoryRepository.Get(q.Filter.Id.Value, true);
                    if (dbCategory != null)
                    {
                        categories = new List<Category>() { dbCategory.ToCategory() };
                    }
                }
                else if (q.Filter.ParentId.HasValue && q.Filter.ParentId > 0)
                {
                    // With ParentId alone, the result is that parent's direct children.
                    var parentDbCat = this.CategoryRepository.Get(q.Filter.ParentId.Value, true);
                    if (parentDbCat != null && parentDbCat.Categories != null)
                    {
                        categories = parentDbCat.Categories.ToCategoryList();
                    }
                }
                else
                {
                    // Ids that are missing or not positive fall back to the full list.
                    categories = this.GetCategories().ToList();
                }
            }

            if (q.Populate?.IsUsed != null)
            {
                // Makes one IsCategoryInUse call per category; an IsUsed of false or null leaves
                // the flag untouched.
                if (q.Populate.IsUsed.Value && categories != null)
                {
                    foreach (var cat in categories)
                    {
                        cat.IsUsed = CategoryRepository.IsCategoryInUse(cat.Id);
                    }
                }
            }

            // Past this point Find never returns null; a filter that matches nothing gives an
            // empty list.
            return categories ?? new List<Category>();
        }

        public virtual Category Save(Category category)
        {
            ThrowUnlessRole(GlobalRoles.CategoryAdministrator, "User not authorized to edit categories");

            var dbCategory = new DbCategory(category);

            // A CategoryId of zero or less marks a new category.
            if (dbCategory.CategoryId <= 0)
            {
                this.CategoryRepository.Create(dbCategory);
            }
            else
            {
                this.CategoryRepository.Update(dbCategory);

                // Only updates queue a reindex of the category's assets; creates do not.
                this.SearchService.QueueReindexAssetsInCategory(dbCategory.CategoryId);
            }

            return dbCategory.ToCategory();
        }

        public virtual void Delete(int categoryId)
        {
            ThrowUnlessRole(GlobalRoles.CategoryAdministrator, "User not authorized to edit categories");

            this.CategoryRepository.Delete(categoryId);
            // The reindex is queued after the repository delete returns.
            this.SearchService.QueueReindexAssetsInCategory(categoryId);
        }
    }
}
