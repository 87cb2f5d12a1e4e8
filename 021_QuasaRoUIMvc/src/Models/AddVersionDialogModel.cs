/*
 * Carries the media item id, its thumbnail and a comment for the add-version dialog.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class AddVersionDialogModel
    {
        public int MediaItemId { get; set; }

        public Thumbnail Thumbnail { get; set; }

        public string Comment { get; set; }
    }
}
