/*
 * Plain data row naming a media editor type with an optional priority.
 */
namespace QuasaRo.Core.Common.DbEntities
{
  public class DbMediaEditorType
  {
    public int MediaEditorTypeId { get; set; }
	public string Type { get; set; }
	public int? Priority { get; set; }
  }
}
