using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A category in the category tree; Categories holds its children.
    /// </summary>
    [Serializable]
    public class Category : IItem<int>
    {
        public int Id { get; set; }

        /// <summary>
        /// 0 for a top-level category.
        /// </summary>
        public int ParentId { get; set; }

        public string Name { get; set; }

        public List<Category> Categories { get; set; }

        /// <summary>
        /// Whether any media item uses the category; filled only when the query asks for it.
        /// </summary>
        public bool? IsUsed { get; set; }

        public Category()
        {
        }

        /// <summary>
        /// Copies the category with clones of its children, so the copy's tree can be changed
        /// without touching the source.
        /// </summary>
        public Category(Category category)
        {
            if (category == null)
            {
                throw new ArgumentNullException(nameof(category));
            }
            Id = category.Id;
            ParentId = category.ParentId;
            Name = category.Name;
            IsUsed = category.IsUsed;
            Categories = category.Categories?.Select(c => new Category(c)).ToList();
        }

        public Category Clone()
        {
            return new Category(this);
        }
    }
}
