/*
 * Option enums for listing collections: scope, filter, sort field and sort direction.
 */
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.Common.Data;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Lib.ComponentModel;

namespace QuasaRo.UI.Mvc.Models
{
    public enum Scope
    {
        Internal,
        External
    }

    public enum FilterOption
    {
        My,
        All
    }

    public enum SortFieldOption
    {
        /// <summary>
        /// The sort fields start at 1, so the default value 0 matches no named member.
        /// </summary>
        Date = 1,

        Name = 2,

        ItemCount = 3,

        Author = 4,

        ExpiryDate = 5
    }

    /// <summary>
    /// Descending is listed first, so it is the default value.
    /// </summary>
    public enum SortDirectionOption
    {
        Descending,

        Ascending
    }
}
