/*
 * Links a mapped property to a media format, both as an object and by Id, together with effect
 * types to ignore.
 */
using QuasaRo.Common.Data;
using QuasaRo.Client.Descriptors.Effects;

namespace QuasaRo.Client.Descriptors
{
  public class MediaFormatMapping : PropertyMapping
  {
    public MediaFormatBase Format { get; set; }
    public EffectTypes IgnoredEffects { get; set; }
    public int MediaFormatId { get; set; }
  }
}
