/*
 * Contract for an editor that reports whether it can edit a referenced media item.
 */
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Common.Editors
{
  public interface IMediaEditor
  {
    IServiceFactory ServiceFactory { get; set; }
    bool CanEdit(DbMediaContentReference reference);
  }
}
