/*
 * Model for the item list page. The action only fills Items, not Config.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class ItemsModel : ApplicationModel
    {
        public ItemListDocument Items { get; set; }

        public QuasaRo.Vidispine.Common.Configuration.VidispineConfig Config { get; set; }
    }
}
