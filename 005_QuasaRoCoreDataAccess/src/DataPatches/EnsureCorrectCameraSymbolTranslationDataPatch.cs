/*
 * Data patch version 49 fixes the camera symbol's names in the shared settings and saves only if a
 * name changed.
 */
using QuasaRo.Core.DataAccess.Data;

namespace QuasaRo.Core.DataAccess.DataPatches
{
  class EnsureCorrectCameraSymbolTranslationDataPatch : IDataPatch
  {
    public int Version => 49;
    public void Apply(IDataPatchLogger logger)
    {
      var metadataSymbols = MetadataSymbolsSettings.CurrentMetadataSymbols;
      if(metadataSymbols.EnsureCorrectCameraSymbolTranslation())
      {
        metadataSymbols.Save();
      }
    }
  }
}
