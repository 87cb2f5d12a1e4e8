/*
 * Model for one item page: the item document and its raw id.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class ItemModel : ApplicationModel
    {
        public ItemDocument Item { get; set; }
        public string ItemId { get; set; }
    }
}
