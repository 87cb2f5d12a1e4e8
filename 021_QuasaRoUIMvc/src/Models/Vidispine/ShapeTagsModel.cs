/*
 * Model for the shape tag list, with one entry per URI returned.
 */
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class ShapeTagsModel : ApplicationModel
    {
        public List<TagInfo> Tags { get; set; }
    }
}
