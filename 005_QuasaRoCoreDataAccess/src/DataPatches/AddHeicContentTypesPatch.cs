/*
 * Data patch version 72 uses the media content repository to map the heic and heif extensions to
 * their image MIME types, and logs a message before each mapping.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddHeicContentTypesPatch : IDataPatch
  {
    public int Version => 72;
    public void Apply(IDataPatchLogger logger)
    {
      var repo = IVObjectFactory.GetInstance<IMediaContentRepository>();
      logger.Log("Add heic content type definition");
      repo.SetContentTypeDefinitionMapping("heic", "image/heic");
      logger.Log("Add heif content type definition");
      repo.SetContentTypeDefinitionMapping("heif", "image/heif");
    }
  }
}
