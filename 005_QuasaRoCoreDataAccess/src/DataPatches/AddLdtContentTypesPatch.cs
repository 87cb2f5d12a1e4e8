/*
 * Data patch version 89 maps the ldt extension to the application/vnd.ldt content type through the
 * media content repository, logging the step first.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddLdtContentTypesPatch : IDataPatch
  {
    public int Version => 89;

    public void Apply(IDataPatchLogger logger)
    {
      var repo = IVObjectFactory.GetInstance<IMediaContentRepository>();
      logger.Log("Add Ldt content type definition");
      repo.SetContentTypeDefinitionMapping("ldt", "application/vnd.ldt");
    }
  }
}
