/*
 * Carries the versions of one media item, with the chosen sort field and direction, for a
 * version-management view.
 */
using System.Collections.Generic;
using System.Linq.Expressions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib;

namespace QuasaRo.UI.Mvc.Models;

public class ManageVersionsModel
{
    public VersionSortFieldOption SortField { get; set; }

    public SortDirectionOption SortDirection { get; set; }

    public IEnumerable<MediaItem> Versions { get; set; }

    public int MediaItemId { get; set; }

    public enum VersionSortFieldOption
    {
        /// <summary>
        /// Values start at 1, so an unset SortField of zero matches no named option.
        /// </summary>
        Date = 1,
        FileName,
        Author,
        Comment
    }
}
