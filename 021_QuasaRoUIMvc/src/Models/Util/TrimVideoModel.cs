/*
 * Form and result model for TrimVideo: the item id and the trim start and stop in, the loaded
 * video out.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Util
{
    public class TrimVideoModel : ApplicationModel
    {
        public int MediaItemId { get; set; }
        public double Start { get; set; }
        public double Stop { get; set; }
        public Video Video { get; set; }
    }
}
