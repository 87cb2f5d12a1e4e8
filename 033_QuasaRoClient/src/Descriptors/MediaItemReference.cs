/*
 * Refers to a media item by Id and can carry editorial and settings effect lists. When omitted,
 * the effect lists default to null rather than to empty lists.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors
{
  [Serializable]
  public class MediaItemReference
  {
    public MediaItemReference()
    {
    }

    public MediaItemReference(int id, IList<Effect> editorialEffects = null, IList<Effect> settingsEffects = null)
    {
      Id = id;
      EditorialEffects = editorialEffects;
      SettingsEffects = settingsEffects;
    }

    public int Id { get; set; }
    public IList<Effect> EditorialEffects { get; set; }
    public IList<Effect> SettingsEffects { get; set; }
  }
}
