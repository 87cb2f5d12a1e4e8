/*
 * Holds publish detail rows for a selected media item, together with search text and the chosen
 * sort field and direction. SelectedMedia is a public field, not a property.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models;

public class PublishesModel
{
    public PublishSortFieldOption SortField { get; set; }

    public SortDirectionOption SortDirection { get; set; }

    public string SearchString { get; set; }

    public MediaItem SelectedMedia;

    public List<PublishDetailsViewModel> PublishDetailsInfo { get; set; }

    public enum PublishSortFieldOption
    {
        PublishingSource = 1,
        TextAndLink = 2,
        Link = 3,
        Format = 4,
        Size = 5,
        Date = 6,
        User = 7,
    }
}
