/*
 * Data patch version 88 adds a webm to video/webm content type definition directly through a
 * database context.
 */
using System.Linq;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddWebmContentTypeDataPatch : IDataPatch
  {
    public int Version => 88;
    public void Apply(IDataPatchLogger logger)
    {
      using(var ctx = IVContext.CreateContext())
      {
        var existing = ctx.ContentTypeDefinitions.FirstOrDefault(c => c.Extension == "webm");
        // Returning early when the extension already exists lets the patch run again without
        // adding a duplicate row.
        if(existing != null) return;
        ctx.ContentTypeDefinitions.Add(new DbContentTypeDefinition()
        {
          Extension = "webm",
          ContentType = "video/webm"
        });
        ctx.SaveChanges();
      }
    }
  }
}
