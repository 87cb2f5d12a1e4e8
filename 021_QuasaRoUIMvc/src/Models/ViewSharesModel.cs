using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// The shares of one media item, filtered and sorted as asked.
    /// </summary>
    public class ViewSharesModel
    {
        public Media SelectedMedia { get; set; }

        public IEnumerable<MediaShare> Shares { get; set; }

        public FilterOption ViewScope { get; set; }

        public SortFieldOption SortField { get; set; }

        public SortDirectionOption SortDirection { get; set; }

        public string SearchString { get; set; }
    }
}
