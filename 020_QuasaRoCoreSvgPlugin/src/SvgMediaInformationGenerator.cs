/*
 * Builds the Image records that describe SVG originals and SVG conversions. For an original, width
 * and height come from analysed metadata through the definition cache that Init resolves, so Init
 * must run first. For a conversion made by SvgConverter, the size is copied from the original
 * media before the format is applied through the converter. Both methods return null for content
 * that isn't image/svg+xml.
 */
using System;
using System.Drawing;
using QuasaRo.Common.Data;
using QuasaRo.Common.Html;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.SvgPlugin.Data;
using QuasaRo.Core.Util;
using Image = QuasaRo.Common.Data.Image;

namespace QuasaRo.Core.SvgPlugin
{
    /// <summary>
    /// Define how related information should be exported with this converter 
    /// </summary>
    [Serializable]
    public class SvgMediaInformationGenerator : IMediaInformationGenerator2, ICorePlugin
    {
        private IMetadataDefinitionCache _metadataDefinition;

        /// <summary>
        /// Ignores the factory passed in and resolves the cache from the container;
        /// GenerateOriginalMediaInformation dereferences the field without a check.
        /// </summary>
        public void Init(QuasaRo.Common.Services.IServiceFactory serviceFactory)
        {
            _metadataDefinition = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMetadataDefinitionCache>();
        }

        public Media GenerateOriginalMediaInformation(OriginalMediaInformationRequest request)
        {
            if (request.Reference.ContentType != "image/svg+xml")
                return null;

            // An existing Image is updated in place; any other Media is replaced by a fresh Image.
            var svgMedia = request.Reference.Media as Image ?? new Image();

            svgMedia.ContentType = request.Reference.ContentType;
            MediaRenderer.SetDefaultRenderer(svgMedia);

            // A definition missing from the cache leaves that dimension as it was on a reused
            // Image.
            if (_metadataDefinition.Width != null)
                svgMedia.Width = request.Metadata.GetMetadataValue<int>(_metadataDefinition.Width.MetadataDefinitionId, null, 0);
            if (_metadataDefinition.Height != null)
                svgMedia.Height = request.Metadata.GetMetadataValue<int>(_metadataDefinition.Height.MetadataDefinitionId, null, 0);

            return svgMedia;
        }

        public Media GenerateConvertedMediaInformation(ConvertedMediaInformationRequest request)
        {
            if (request.OriginalMedia.ContentType != "image/svg+xml")
                return null;

            if (request.Reference == null)
                return null;

            // Only conversions produced by SvgConverter are described here.
            if (request.Converter is not SvgConverter)
                return null;

            var svgMedia = request.Reference.Media as Image ?? new Image();

            svgMedia.ContentType = request.Reference.ContentType;
            MediaRenderer.SetDefaultRenderer(svgMedia);

            if (request.OriginalMedia is not ISizeInformation sizeInformation)
            {
                throw new ApplicationException(
                    $"Cannot calculate original size from information that is not a ISizeInformation. OriginalInformation:" +
                    (request.OriginalMedia == null ? "<null>" : request.OriginalMedia.GetType().FullName));
            }

            // A conversion starts from the original's pixel size; for example, a 300×150 original
            // starts as 300×150.
            var calculatedSize = new Size(sizeInformation.Width, sizeInformation.Height);

            svgMedia.Width = calculatedSize.Width;
            svgMedia.Height = calculatedSize.Height;

            // The format is applied last, so it works from the original's dimensions.
            request.Converter.ApplyFormatOnMedia(request.Format, svgMedia);

            return svgMedia;
        }
    }
}
