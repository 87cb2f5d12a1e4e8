/*
 * Pairs a media item id with the media content references listed for it.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
  public class ViewConversationsModel
  {
    public IList<MediaContentReference> MediaContentReferences { get; set; }

    public int MediaItemId { get; set; }
  }
}
