/*
 * Model for one shape: the shape document and the id of its item.
 */
using QuasaRo.Vidispine.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Vidispine
{
    public class ShapeModel : ApplicationModel
    {
        public string ItemId;
        public ShapeDocument Shape;
    }
}
