/*
 * Adapts EPiServer Settings to IEPiServerSettings, so SiteUrl is read from a Settings object fixed
 * at construction or, for the shared Instance, from Settings.Instance.
 */
using System;
using EPiServer.Configuration;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Common
{
  internal class EPiServerSettingsWrapper : IEPiServerSettings
  {
    public static EPiServerSettingsWrapper Instance = new EPiServerSettingsWrapper();

    private readonly Settings _settings;

    private Settings Settings
    {
      // Instance comes from the private constructor, which leaves _settings null, so it reads
      // Settings.Instance afresh on every access.
      get { return _settings ?? Settings.Instance; }
    }

    public Uri SiteUrl
    {
      get { return Settings.SiteUrl; }
    }

    private EPiServerSettingsWrapper()
    {

    }
    public EPiServerSettingsWrapper( Settings settings )
    {
      if (settings == null)
      {
        throw new ArgumentNullException( "settings" );
      }
      _settings = settings;
    }
  }
}
