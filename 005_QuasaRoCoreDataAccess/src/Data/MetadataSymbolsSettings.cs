/*
 * Holds the application's metadata symbols, each a key with one name per language, loaded from the
 * database settings helper under a fixed key and written back by Save. CurrentMetadataSymbols
 * loads the object once and keeps it in a static field, so every caller shares and changes the
 * same instance. AddDefaultSymbols and EnsureCorrectCameraSymbolTranslation change that instance
 * in memory and return whether anything changed, so callers can decide whether to call Save.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Lib.StructureMap;

namespace QuasaRo.Core.DataAccess.Data
{
  public class MetadataSymbolsSettings
  {
    public static string MetadataSymbolSettingsKey = "MetadataSymbolKey";

    private static MetadataSymbolsSettings _currentMetadataSymbols;

    public static MetadataSymbolsSettings CurrentMetadataSymbols
    {
      get
      {
        var res = _currentMetadataSymbols;
        // When nothing is stored under the key, a new empty instance is cached, but it is not
        // persisted until Save is called.
        if(res == null)
        {
          res = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>()
            .GetObject<MetadataSymbolsSettings>(MetadataSymbolSettingsKey) ?? new MetadataSymbolsSettings();
          _currentMetadataSymbols = res;
        }
        return res;
      }
    }

    public void Save()
    {
      IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>()
            .SetObject(MetadataSymbolSettingsKey, this);
    }

    public List<MetadataSymbol> MetadataSymbols { get; set; } = new List<MetadataSymbol>();

    public bool AddDefaultSymbols()
    {
      var isChanged = false;
      // The non-short-circuit | makes every AddSymbolIfMissing call run; with || the symbols after
      // the first one added would be skipped.
      isChanged = isChanged | AddSymbolIfMissing("warning", 
        "Warning", 
        "Warnung",
        "Advarsel",
        "Varning");
      isChanged = isChanged | AddSymbolIfMissing("info",
        "Information",
        "Information",
        "Informasjon",
        "Information");
      isChanged = isChanged | AddSymbolIfMissing("stop",
        "Stop",
        "Halt",
        "Stoppe",
        "Stopp");
      isChanged = isChanged | AddSymbolIfMissing("camera",
        "Camera",
        "Kamera",
        "Kamera",
        "Kamera");
      return isChanged;
    }

    public bool EnsureCorrectCameraSymbolTranslation()
    {
      var cameraSymbol = MetadataSymbols.FirstOrDefault(s => s.MetadataSymbolKey == "camera");
      if(cameraSymbol == null) return false;
      bool isChanged = false;
      // English descriptions change from "Photographer" to "Camera"; descriptions in every other
      // language change from "Fotograf" to "Kamera".
      foreach(var desc in cameraSymbol.MetadataSymbolDescriptions)
      {
        if(desc.Language == "en")
        {
          if(EnsureName(desc, "Photographer", "Camera")) isChanged = true;
        }
        else
        {
          if(EnsureName(desc, "Fotograf", "Kamera")) isChanged = true;
        }
      }
      return isChanged;
    }

    private bool EnsureName(MetadataSymbolDescription metadataSymbolDescription, string changeFromName, string expectedName)
    {
      // A name is replaced only if it exactly equals changeFromName, so custom names stay as they
      // are: "Fotograf" becomes "Kamera" and returns true, while "Foto" returns false.
      if(metadataSymbolDescription.Name == expectedName) return false;
      if(metadataSymbolDescription.Name != changeFromName) return false;
      metadataSymbolDescription.Name = expectedName;
      return true;
    }

    private bool AddSymbolIfMissing(string key, string english, string german, string norwegian, string swedish)
    {
      // A symbol whose key already exists is left unchanged, even if its descriptions differ from
      // the defaults passed here.
      var symbol = MetadataSymbols.FirstOrDefault(s => s.MetadataSymbolKey == key);
      if(symbol != null)
      {
        return false;
      }
      
      symbol = new MetadataSymbol()
      {
        MetadataSymbolKey = key,
        MetadataSymbolDescriptions =
        {
          new MetadataSymbolDescription("en", english),
          new MetadataSymbolDescription("de", german),
          new MetadataSymbolDescription("no", norwegian),
          new MetadataSymbolDescription("sv", swedish)
        }
      };
      
      MetadataSymbols.Add(symbol);

      return true;
    }
  }

  [System.Serializable]
  public class MetadataSymbolDescription
  {
    public string Language { get; set; }
    public string Name { get; set; }

    public MetadataSymbolDescription() { }

    public MetadataSymbolDescription(string language, string name)
    {
      Language = language;
      Name = name;
    }
  }
  public class MetadataSymbol
  {
    public string MetadataSymbolKey { get; set; }
    public List<MetadataSymbolDescription> MetadataSymbolDescriptions { get; set; } = new List<MetadataSymbolDescription>();
  }
}
