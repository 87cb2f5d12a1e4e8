/*
 * Keeps a category tree of at most three levels and the links between categories and media items,
 * each method opening and disposing its own context. Reads load the top-level categories with two
 * levels of children and sort every level by name in memory. Create and Update first run the depth
 * check against the stored rows in a separate context, and Delete stages a category, its children
 * and its grandchildren for removal before a single SaveChanges. The media-item links are
 * rewritten with raw SQL, where unknown category ids are skipped and an unknown media item becomes
 * ItemNotFoundException.
 */
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using QuasaRo.Common.Lib;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Exceptions;

namespace QuasaRo.Core.DataAccess.Repositories
{
    internal class CategoryRepository : IvRepositoryBase, ICategoryRepository
    {
        /// <summary>
        /// The include path loads only children and grandchildren of each root, and the sorting
        /// runs after ToList on the loaded objects.
        /// </summary>
        public virtual IList<DbCategory> GetThreeLevelsOfCategories()
        {
            using (var context = CreateContext())
            {
                return SortCategories(
                    context.Categories.Include("Categories.Categories")
                        .Where(c => c.ParentCategoryId == null)
                        .ToList());
            }
        }

        /// <summary>
        /// Works recursively, replacing each child collection with a name-sorted list; null or
        /// empty input comes back unchanged, so a leaf keeps its original collection.
        /// </summary>
        private static IList<DbCategory> SortCategories(IList<DbCategory> categories)
        {
            if (categories == null || !categories.Any())
            {
                return categories;
            }

            // The ordered sequence is deferred and is enumerated twice, by the loop and by ToList,
            // but both passes see the same objects, so the child lists swapped in by the loop stay
            // in the result. For names "B", "A" the result is "A", "B".
            IOrderedEnumerable<DbCategory> sorted = categories.OrderBy(x => x.Name);
            foreach (DbCategory category in sorted.Where(c => c.Categories != null && c.Categories.Any()))
            {
                category.Categories = SortCategories(category.Categories);
            }

            return sorted.ToList();
        }

        /// <summary>
        /// Removes the given category together with its children and grandchildren; nothing is
        /// written until the SaveChanges at the end, so every removal goes through in one save.
        /// </summary>
        public virtual void Delete(int categoryId)
        {
            using (var context = CreateContext())
            {
                // Get all second level categories
                IQueryable<DbCategory> categories = context.Categories.Where(x => x.ParentCategoryId == categoryId);

                // Add each second level category id to the list
                var idsToRemove = new List<int>();
                foreach (DbCategory secondLevel in categories)
                {
                    idsToRemove.Add(secondLevel.CategoryId);
                    context.Categories.Remove(secondLevel);
                }

                // Add third level categories
                foreach (int id in idsToRemove)
                {
                    // The third-level query runs once per collected id; the second-level removals
                    // are not saved yet, so their children are still found in the database.
                    foreach (DbCategory thirdLevel in context.Categories.Where(x => x.ParentCategoryId == id))
                    {
                        context.Categories.Remove(thirdLevel);
                    }
                }

                // Try to get the first level categories
                DbCategory category = context.Categories.Find(categoryId);
                // When the id does not exist, any children found are still removed and the call
                // ends without an error.
                if (category != null)
                {
                    context.Categories.Remove(category);
                }

                context.SaveChanges();
            }
        }

        public virtual void Create(DbCategory category)
        {
            // Throws CategoryLevelsException before any context is opened for the insert, so
            // nothing is added when the depth rule fails.
            ValidateLevelCount(category);

            using (var context = CreateContext())
            {
                context.Categories.Add(category);
                context.SaveChanges();
            }
        }

        public virtual void Update(DbCategory category)
        {
            ValidateLevelCount(category);

            using (var context = CreateContext())
            {
                context.Categories.Attach(category);
                // Marking the attached entity Modified makes SaveChanges write every scalar column
                // from the passed object, not only the ones that changed.
                context.Entry(category).State = System.Data.Entity.EntityState.Modified;
                context.SaveChanges();
            }
        }

        /// <summary>Gets the category
        /// </summary>
        /// <param name="categoriesId">The id of the category to get.</param>
        /// <returns>The category. If category does not exist then object of type <see cref="DbCategory"/> is null.</returns>
        public virtual DbCategory Get(int categoriesId, bool populateChildren)
        {
            using (var context = CreateContext())
            {
                // With populateChildren, two levels of children are loaded eagerly but, unlike
                // GetThreeLevelsOfCategories, left unsorted; either branch returns null when the
                // id does not exist.
                if (populateChildren)
                {
                    return context.Categories.Include("Categories.Categories").FirstOrDefault(x => x.CategoryId == categoriesId);
                }
                else
                {
                    return context.Categories.FirstOrDefault(x => x.CategoryId == categoriesId);
                }
            }
        }

        /// <summary>
        /// Replaces the whole set of links for the media item. The delete runs at once as raw SQL,
        /// then each id is inserted separately. With an empty collection the links are only
        /// cleared, and no error follows even if the media item is missing.
        /// </summary>
        public virtual void SaveCategoryForMediaItem(ICollection<int> categories, int mediaItemId)
        {
            using (var context = CreateContext())
            {
                //Clear db of categories for mediaitem:
                string sqlDelete = "delete from MediaItemCategories where mediaitemid = @mediaItemId";
                context.Database.ExecuteSqlCommand(sqlDelete, new SqlParameter("@mediaItemId", mediaItemId));
                context.SaveChanges();

                try
                {
                    //Set db to the categories in the collection            
                    foreach (int categoryId in categories)
                    {
                        try
                        {
                            string insertsql = "insert into MediaItemCategories ([MediaItemId],[CategoryId]) values (@mediaItemId, @categoryId)";
                            context.Database.ExecuteSqlCommand(insertsql,
                                new SqlParameter("@mediaItemId", mediaItemId),
                                new SqlParameter("@categoryId", categoryId));
                        }
                        catch (SqlException ex)
                        {
                            // A foreign-key conflict on the categories key means this category id
                            // does not exist, so it is skipped and the loop continues. For ids {1,
                            // 99} with no category 99, only the link to 1 is inserted. Any other
                            // SQL error goes on to the outer catch.
                            SqlError fkViolation = ex.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                            if (fkViolation != null && fkViolation.Message.Contains("FK_MediaItemCategory_Categories"))
                            {
                                continue;
                            }
                            throw;
                        }
                    }
                }
                catch (SqlException ex)
                {
                    // A conflict on the media-items key means the media item does not exist, which
                    // is surfaced as ItemNotFoundException; all other SQL errors are rethrown
                    // unchanged.
                    SqlError fkViolation = ex.FindSqlError(SqlServerErrorNumbers.SqlStatementConflictedWithConstraint);
                    if (fkViolation != null && fkViolation.Message.Contains("FK_MediaItemCategory_MediaItems"))
                    {
                        throw new ItemNotFoundException("MediaItem with id " + mediaItemId +" does not exist.", ex);
                    }
                    throw;
                }
                context.SaveChanges();
            }
        }

        public virtual bool IsCategoryInUse(int categoryId)
        {
            using (IVContext context = CreateContext())
            {
                string sqlDelete =
@"if exists ( select mediaItemId from MediaItemCategories where CategoryId = @categoryId)
                    begin
                    select CAST(1 as bit)
                    end else
                    select CAST(0 as bit) ";

                // The statement always returns exactly one bit row, so the first element is true
                // when any media-item link uses the category.
                return context.Database.SqlQuery<bool>(sqlDelete, new SqlParameter("@categoryId", categoryId)).ToList()[0];
            }
        }

        /// <summary>
        /// A category may be at most three levels deep. The check looks at the stored parent,
        /// grandparent and stored children, not at any children the category brings with it.
        /// </summary>
        private void ValidateLevelCount(DbCategory category)
        {
            // Top-level categories skip every check, including any check on stored descendants.
            if (category.ParentCategoryId == null)
            {
                // Category is top and no check is necessary
                return;
            }

            using (IVContext context = CreateContext())
            {
                // The child checks query by the category's stored id, so only rows already saved
                // under that id count.
                int categoryId = category.CategoryId;
                // Get category.Parent
                DbCategory parent = context.Categories.FirstOrDefault(x => x.CategoryId == category.ParentCategoryId);
                // A missing or top-level parent puts the category on level two. For root A with B
                // under it, B is rejected if a stored child of B has children of its own.
                if ((parent == null) || (parent.ParentCategoryId == null))
                {
                    // Category.Parent is top, so the category may have children but no grandchildren
                    if (context.Categories.Any(x => x.ParentCategoryId == categoryId && x.Categories.Any()))
                    {
                        throw new CategoryLevelsException("Can not have more than three levels of categories");
                    }
                    return;
                }

                // Get category.Parent.Parent
                DbCategory grandParent = context.Categories.FirstOrDefault(x => x.CategoryId == parent.ParentCategoryId);
                // A grandparent that has its own parent would put the category on level four. A
                // missing grandparent falls through to the level-three check.
                if ((grandParent != null) && (grandParent.ParentCategoryId != null))
                {
                    // Category.Parent.Parent is not top
                    throw new CategoryLevelsException("Can not have more than three levels of categories");
                }

                // Category is at third level, so it may have no children
                if (context.Categories.Any(x => x.ParentCategoryId == categoryId))
                {
                    throw new CategoryLevelsException("Can not have more than three levels of categories");
                }
                return;
            }
        }
    }
}
