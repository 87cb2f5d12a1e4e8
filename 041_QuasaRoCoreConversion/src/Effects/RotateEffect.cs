using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace QuasaRo.Core.Conversion.Effects
{
    public class RotateEffectConfiguration
    {
        [XmlAttribute("angle")]
        public int Angle { get; set; }
    }

    /// <summary>
    /// Configuration must be set before ApplyEffect, because it is dereferenced without a check.
    /// </summary>
    public class RotateEffect : IConversionEffect<RotateEffectConfiguration>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<RotateEffectConfiguration>

        public RotateEffectConfiguration Configuration { get; set; }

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
        public EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec, CanvasInfo canvasInfo, ImageInfo sourceImageInfo,
                                            AreaOfInterest areaOfInterest)
        {
            // The Resize flag grows the image to hold the rotated content, and uncovered corners
            // are filled with RGB 0. The returned canvas is the rotated image's size.
            new RotateCommand(Configuration.Angle, RotateCommandFlags.Resize, RasterColor.FromRgb(0)).Run(image);
            return new EffectResultInfo(new CanvasInfo(new System.Drawing.Size(image.Width, image.Height)));
        }

        #endregion
    }

    public class RotateEffectFactory : ConversionEffectFactoryBase<RotateEffect, RotateEffectConfiguration>
    {
        #region Overrides of ConversionEffectFactoryBase<RotateEffect,RotateEffectConfiguration>

        public override void Configure(string factoryConfiguration)
        {
             
        }

        #endregion
    }
}
