/*
 * Holds a page of media items together with the page number, page size and ordering text.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class UtilQueryViewModel
    {
        public int Page { get; set; }
        public int PageSize { get; set; }
        public string OrderBy { get; set; }
        public List<MediaItem> Items { get; set; }
    }
}
