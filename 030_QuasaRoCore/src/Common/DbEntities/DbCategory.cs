/*
 * Stores one node of a category tree, with subcategories nested in Categories and the parent as a
 * nullable id, and converts to and from the domain Category.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbCategory
    {
        /// <summary>
        /// Gets or sets the category id.
        /// </summary>
        public int CategoryId { get; set; }

        /// <summary>
        /// Gets or sets the name of the category.
        /// </summary>
        public string Name { get; set; }

        public int? ParentCategoryId { get; set;}

        /// <summary>
        /// Gets or sets the list of subcategories.
        /// </summary>
        public IList<DbCategory> Categories { get; set; }

        public DbCategory()
        {
        }

        public DbCategory(Category category)
        {
            CategoryId = category.Id;
            Name = category.Name;
            // A ParentId of zero or less means no parent and leaves ParentCategoryId null;
            // ToCategory turns a null parent back into 0.
            if (category.ParentId > 0) ParentCategoryId = category.ParentId;
            Categories = category.Categories?.ToList().ConvertAll(x => new DbCategory(x));
        }

        public Category ToCategory(int[] parentId=null)
        {
            // Builds the id path from the outermost parent down to this node: a parentId of [3, 7]
            // and CategoryId 9 give [3, 7, 9], and a null parentId gives just [9]; this path is
            // passed on to the subcategories' conversion.
            var ids = parentId == null ? new int[1] : new int[parentId.Length+1];
            if (parentId != null && parentId.Length > 0)
                Array.Copy(parentId, ids, parentId.Length);
            ids[ids.Length - 1] = CategoryId;
            return new Category
            {
                Id = CategoryId,
                Name = Name,
                Categories = Categories.ToCategoryList(ids),
                ParentId = ParentCategoryId??0
            };
        }
    }
}
