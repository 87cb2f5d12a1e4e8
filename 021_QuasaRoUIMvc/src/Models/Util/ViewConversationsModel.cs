/*
 * Model for ViewConversions: the media item id and the list of converted content references the
 * service returned for it.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models.Util
{
    public class ViewConversationsModel : ApplicationModel
    {
        public IList<MediaContentReference> MediaContentReferences { get; set; }

        public int MediaItemId { get; set; }
    }
}
