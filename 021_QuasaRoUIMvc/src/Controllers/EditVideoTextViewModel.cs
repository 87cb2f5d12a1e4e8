/*
 * Carries a media item's id, service tier, manifest and thumbnail URLs and renderer id as settable
 * properties.
 */
namespace QuasaRo.UI.Mvc.Controllers
{
    public class EditVideoTextViewModel
    {
        public int MediaItemId { get; set; }
        public int VideoServiceTier { get; set; }
        public string ManifestUrl { get; set; }
        public string ThumbnailUrl { get; set; }
        public string RendererId { get; set; }
    }
}
