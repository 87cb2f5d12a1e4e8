using System;

namespace QuasaRo.Common.Data.Query
{
    [Serializable]
    public class CategoryFilter : IVFilter
    {
        /// <summary>
        /// Specific category to fetch; with ParentId set it must also be a child of that parent.
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// Fetch the children of this category.
        /// </summary>
        public int? ParentId { get; set; }

        public CategoryFilter()
        {
        }

        protected CategoryFilter(CategoryFilter filter)
            : base(filter)
        {
            Id = filter.Id;
            ParentId = filter.ParentId;
        }

        public override object Clone()
        {
            return new CategoryFilter(this);
        }
    }

    [Serializable]
    public class CategoryPopulationQuery
    {
        /// <summary>
        /// When set, Category.IsUsed is populated.
        /// </summary>
        public bool? IsUsed { get; set; }
    }

    /// <summary>
    /// Constructs a query and returns a collection of categories.
    /// </summary>
    [Serializable]
    public class CategoryQuery : IVQuery<CategoryFilter>
    {
        private CategoryPopulationQuery _populate;

        /// <summary>
        /// Never returns null.
        /// </summary>
        public CategoryPopulationQuery Populate { get { return _populate ?? (_populate = new CategoryPopulationQuery()); } set { _populate = value; } }
    }
}
