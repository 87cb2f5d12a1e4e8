/*
 * Base for media converters. It keeps the service factory and content service passed to Init and
 * leaves content-type calculation, conversion and format application to subclasses. Its shared
 * logic builds a converted item's file name. The original base name is kept. The extension comes
 * from the last ChangeOutputFormatEffect on a transformable format, checked against the extensions
 * the content service lists for that content type. Without such an effect, the extension comes
 * from the format's output type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Logging;
using QuasaRo.Common.Services;
using QuasaRo.Common.Util;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Util;
using MediaContent = QuasaRo.Core.Common.Data.MediaContent;

namespace QuasaRo.Core.Conversion
{
  public abstract class MediaConverterBase : IMediaConverter, ICorePlugin
  {
    private static readonly ILog Log = LogManager.GetLogger(typeof (MediaConverterBase));

    protected IServiceFactory ServiceFactory { get; private set; }
    protected IMediaContentService MediaContentService { get; private set; }

    /// <summary>
    /// Overrides that skip the base call leave ServiceFactory and MediaContentService null.
    /// </summary>
    public virtual void Init(IServiceFactory serviceFactory)
    {
      ServiceFactory = serviceFactory;
      MediaContentService = ServiceFactory.GetService<IMediaContentService>();
    }

    public abstract string CalculateContentType(DbMediaItem mediaItem, MediaFormatBase format);
    public abstract MediaContent Convert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat);
    public abstract bool CanConvert(DbMediaContentReference sourceReference, MediaFormatBase targetFormat);
    public abstract void ApplyFormatOnMedia(IMediaFormat format, Media media);

    public virtual string CalculateMediaName(DbMediaItem mediaItem, MediaFormatBase format)
    {
      string newExtension = null;

      try
      {
        TransformableFormat transformableFormat = format as TransformableFormat;
        if (transformableFormat != null)
        {
          // check for change output format effect
          ChangeOutputFormatEffect effect =
            transformableFormat.Effects.OfType<ChangeOutputFormatEffect>()
            .LastOrDefault();


          // When several effects are listed, the last one wins. No effect, or an effect with an
          // empty content type, leaves newExtension null for the fallback below.
          string newContentType = effect != null ? effect.ContentType : null;
          if (!string.IsNullOrEmpty(newContentType))
          {
            string effectsExension = null;
            // For a content type such as image/png, if GetSubType yields png, the candidate
            // extension is .png.
            string subType = ContentTypeUtil.GetSubType(newContentType);
            if (subType != null)
            {
              effectsExension = "." + subType;
            }

            IList<string> formatExtensions =
              MediaContentService.LookupExtensions(
                newContentType);

            if (formatExtensions != null && formatExtensions.Count > 0)
            {
              // The subtype candidate is kept only if the service lists it, ignoring case.
              // Otherwise the first listed extension is used.
              if (effectsExension != null && formatExtensions.Contains(effectsExension,
                  StringComparer.CurrentCultureIgnoreCase))
              {
                newExtension = effectsExension;
              }
              else
              {
                newExtension = formatExtensions.FirstOrDefault();
              }
            }
            else
            {
              // If the service lists no extensions, the subtype candidate is used as is, even when
              // it is null.
              newExtension = effectsExension;
            }
          }
        }
      }
      catch (Exception e)
      {
        // Any failure is logged and swallowed, so naming falls back to the format's output type
        // below.
        Log.Error("Cannot calculate new extension using the ChangeOutputFormatEffect", e);
      }

      string origName = MediaNameUtil.GetMediaNameWithoutExtension(mediaItem.Name);
      string origExtension = MediaNameUtil.GetExtension(mediaItem.Name);
      // Reached when the effect path produced nothing. The extension is then derived from the
      // original extension and the format's output type.
      if (string.IsNullOrEmpty(newExtension))
      {
        newExtension = MediaNameUtil.GetExtension(origExtension,
          format.MediaFormatOutputType);
      }

      // Joined with no separator, so the subtype-based extension built above carries its own
      // leading dot.
      return string.Format("{0}{1}", origName, newExtension);
    }
  }
}
