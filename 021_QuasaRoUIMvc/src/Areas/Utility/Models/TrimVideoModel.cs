/*
 * Holds a media item id, start and stop positions, and the Video to trim.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
  public class TrimVideoModel
  {
    public int MediaItemId { get; set; }
    public double Start { get; set; }
    public double Stop { get; set; }
    public Video Video { get; set; }
  }
}
