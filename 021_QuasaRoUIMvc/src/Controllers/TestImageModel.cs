/*
 * Holds view data pairing a media item and a title with a list of media entries that each carry a
 * message; the list is created on first read, so Items never returns null.
 */
using System;
using System.Collections.Generic;
using System.Web;
using System.Web.Mvc;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class TestImage
    {
        public String Message { get; set; }
        public Media Media { get; set; }
    }

    public class TestImageModel
    {
        public String Title { get; set; }
        public MediaItem MediaItem { get; set; }

        private List<TestImage> _items;
        public List<TestImage> Items
        {
            get { return _items ?? (_items = new List<TestImage>()); }
        }
    }
}
