/*
 * Crops an image to the rectangle spanned by two corner points, then resizes the result.
 * ScaleAndCropEffectConfiguration supplies both the corners and the target sizing rules, which it
 * passes to ResizeUtil as an IResizeFormat. The effect reports the final resized size as the new
 * canvas, so later effects see the scaled dimensions.
 */
using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Data.Effects;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace QuasaRo.Core.Conversion.Effects
{
    /// <summary>
    /// Implements IResizeFormat so the same object can be passed straight to
    /// ResizeUtil.GetImageSize.
    /// </summary>
    public class ScaleAndCropEffectConfiguration : IResizeFormat
    {
        [XmlAttribute("x1")]
        public int X1 { get; set; }

        [XmlAttribute("x2")]
        public int X2 { get; set; }

        [XmlAttribute("y1")]
        public int Y1 { get; set; }

        [XmlAttribute("y2")]
        public int Y2 { get; set; }

        /// <summary>
        /// Width and Height are nullable, so either may be left out and the sizing rule must cope
        /// with a missing side.
        /// </summary>
        [XmlAttribute("width")]
        public int? Width { get; set; }

        [XmlAttribute("height")]
        public int? Height { get; set; }

        [XmlAttribute("keepAspectRatio")]
        public bool KeepAspectRatio { get; set; }

        [XmlAttribute("aspectRatio")]
        public double AspectRatio { get; set; }
    }

    public class ScaleAndCropEffect : IConversionEffect<ScaleAndCropEffectConfiguration>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<ScaleAndCropEffectConfiguration>

        public ScaleAndCropEffectConfiguration Configuration { get; set; }

        #endregion


        #region Implementation of IRasterImageEffect

        /// <summary>
        /// Applies the effect on image.
        /// </summary>
        /// <param name="image">The image.</param>
        /// <param name="codec">The codecs.</param>
        /// <param name="canvasInfo">Current state of the canvas</param>
        /// <param name="sourceImageInfo">sourceImage information</param>
        /// <returns>EffectResults.Ok if successful</returns>
        public EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec, 
            CanvasInfo canvasInfo, ImageInfo sourceImageInfo, AreaOfInterest areaOfInterest)
        {
            // The corners give the size by subtraction: X1=10 and X2=110 give a width of 100.
            int width = Configuration.X2 - Configuration.X1;
            int height = Configuration.Y2 - Configuration.Y1;
            var crop = new CropCommand(new LeadRect(new LeadPoint(Configuration.X1, Configuration.Y1), new LeadSize(width, height)));
            // The crop must run first, because the target size below is computed from the cropped
            // dimensions, not the original image.
            crop.Run(image);


            var imageSize = ResizeUtil.GetImageSize(width, height, Configuration);
            // The resize always uses bicubic sampling, whatever the image's format or
            // transparency.
            var resize = new SizeCommand(imageSize.Width, imageSize.Height, RasterSizeFlags.Bicubic);
            resize.Run(image);
            // The canvas becomes exactly the resized image size, so any frame offset on the
            // original canvas is not carried over.
            return new EffectResultInfo(new CanvasInfo(imageSize));
        }
        #endregion
    }

    public class ScaleAndCropEffectFactory : ConversionEffectFactoryBase<ScaleAndCropEffect, ScaleAndCropEffectConfiguration>
    {
        #region Overrides of ConversionEffectFactoryBase<ScaleAndCropEffect,ScaleAndCropEffectConfiguration>

        public override void Configure(string factoryConfiguration)
        {
            
        }

        #endregion
    }
}
