/*
 * Gathers a media id or array of ids, effects, an input format, a URL base, media data, an item
 * list and a format id. It also carries flags for download and for required publish details. It
 * has no logic beyond auto-properties.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class ExternalLinkModel
    {
        public int MediaId { get; set; }
        public int[] MediaIds { get; set; }
        public string Effects { get; set; }
        public MediaFormatBase InputFormat { get; set; }
        public string MediaUrlBase { get; set; }
        public Common.Data.Media Media { get; set; }
        public IList<MediaItem> MediaItem { get; set; }
        public int MediaFormatId { get; set; }
        public bool IsDownload { get; set; }
        public bool RequirePublishDetails { get; set; }
    }
}
