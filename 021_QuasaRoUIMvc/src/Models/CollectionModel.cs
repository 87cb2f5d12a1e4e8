/*
 * Name may contain HTML without tripping request validation; SelectedCollectionId is an int.
 */
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Models
{
    public class CollectionModel
    {
        [AllowHtml]
        public string Name { get; set; }
        public int SelectedCollectionId { get; set; }
    }
}
