/*
 * Checks whether a stored media item can be edited by trying to decode its binary content as a
 * LEADTOOLS raster image. Editing needs a registered LeadtoolsConverter, which is looked up
 * through ServiceFactory on first access and then cached. ServiceFactory must be set before any
 * member is used.
 */
using System;
using System.IO;
using Leadtools;
using Leadtools.Codecs;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Editors;
using QuasaRo.Core.Common.Services;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;
using IMediaConversionService = QuasaRo.Core.Common.Services.IMediaConversionService;

namespace QuasaRo.Core.Conversion
{
  public class LeadtoolsEditor : IMediaEditor
  {
    public IServiceFactory ServiceFactory { get; set; }

    /// <summary>
    /// Set only after a lookup succeeds, so a failed lookup leaves it null and the next access
    /// tries again.
    /// </summary>
    private LeadtoolsConverter _converter;

    private LeadtoolsConverter Converter
    {
      get
      {
        if (_converter == null)
        {
          IMediaConversionService conversionService =
            ServiceFactory.GetService<IMediaConversionService>();
          LeadtoolsConverter converter =
            conversionService.GetMediaConverter(typeof (LeadtoolsConverter)) as LeadtoolsConverter;
          if (converter == null)
          {
            throw new MediaEditorException(
              "Cannot find registered LeadtoolsConverter. The LeadtoolsEditor requires that the LeadtoolsConverter is registered and active in the system");
          }
          _converter = converter;
        }

        return _converter;
      }
    }

    public bool CanEdit(DbMediaContentReference reference)
    {
      if (reference == null)
      {
        throw new ArgumentNullException("reference");
      }

      IMediaContentService mediaContentService = ServiceFactory.GetService<IMediaContentService>();

      // Content that is missing or not binary makes the as-cast yield null, so the method returns
      // false without touching LEADTOOLS.
      using (BinaryMediaContentBase content = mediaContentService.GetMediaContent(reference, MediaContentRequestParameters.Stream) as BinaryMediaContentBase)
      {
        if (content == null)
        {
          return false;
        }

        try
        {
          using (RasterCodecs codecs = new RasterCodecs())
          {
            using (Stream stream = content.OpenStream())
            {
              // The test is a full decode: any image that loads counts as editable.
              using (RasterImage image = codecs.Load(stream))
              {
                return image != null;
              }
            }
          }
        }
        catch (RasterException e)
        {
          if (e.Code == RasterExceptionCode.FileFormat)
          {
            // Unsupported image format, so we skip this one
            return false;
          }
          // Raster errors other than an unrecognised format reach the caller instead of being read
          // as not editable.
          throw;
        }
      }
    }
  }
}
