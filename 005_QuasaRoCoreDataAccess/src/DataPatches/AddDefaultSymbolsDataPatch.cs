/*
 * Data patch version 48 adds any missing default symbols (warning, info, stop, camera) to the
 * shared settings and saves them only if some were added.
 */
using QuasaRo.Core.DataAccess.Data;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class AddDefaultSymbolsDataPatch : IDataPatch
  {
    public int Version => 48;
    public void Apply(IDataPatchLogger logger)
    {
      var metadataSymbols = MetadataSymbolsSettings.CurrentMetadataSymbols;
      if(metadataSymbols.AddDefaultSymbols())
      {
        metadataSymbols.Save();
      }
    }
  }
}
