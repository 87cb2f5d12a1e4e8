/*
 * Provides two unsharp-mask sharpening effects built on the imaging library's UnsharpMaskCommand,
 * which differ in configuration source and color space. LeadtoolsUnsharpMaskEffect takes a shared
 * configuration object through its constructor and sharpens in RGB. SelveraUnsharpMaskEffect reads
 * an XML-bound configuration and sharpens in YUV, and its factory comes from the generic factory
 * base. Both scale the fractional radius to the integer the command expects and return the canvas
 * unchanged.
 */
using System;
using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing.Effects;

namespace QuasaRo.Core.Conversion.Effects
{
    /// <summary>
    /// Class containing logic to create the unsharpmask effect
    /// </summary>
    public class LeadtoolsUnsharpMaskEffect : IConversionEffect<QuasaRo.Common.Data.Effects.UnsharpMaskEffect>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<UnsharpMaskEffect>

        /// <summary>
        /// Configuration needed by the effect
        /// </summary>
        public QuasaRo.Common.Data.Effects.UnsharpMaskEffect Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// Rejects a null configuration up front, so ApplyEffect can read it without checks.
        /// </summary>
        public LeadtoolsUnsharpMaskEffect(QuasaRo.Common.Data.Effects.UnsharpMaskEffect configuration)
        {
            Configuration = configuration ?? throw new ArgumentNullException(nameof(configuration));
        }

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
            // Radius is multiplied by 10 and truncated, so 1.5 becomes 15 and 0.25 becomes 2;
            // Amount and Threshold pass through as given, and RGB means each color channel is
            // sharpened.
            new UnsharpMaskCommand(Configuration.Amount, (int) (Configuration.Radius*10),
                Configuration.Threshold, UnsharpMaskCommandColorType.Rgb).Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    /// <summary>
    /// XML settings for the YUV variant; attributes are lowercase, and any that are missing stay at
    /// zero.
    /// </summary>
    public class SelveraUnsharpMaskEffectConfiguration
    {
        [XmlAttribute("radius")]
        public double Radius { get; set; }

        [XmlAttribute("amount")]
        public int Amount { get; set; }

        [XmlAttribute("threshold")]
        public int Threshold { get; set; }
    }

    public class SelveraUnsharpMaskEffect : IConversionEffect<SelveraUnsharpMaskEffectConfiguration>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<SelveraUnsharpMaskEffectConfiguration>

        public SelveraUnsharpMaskEffectConfiguration Configuration { get; set; }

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
            // Same radius scaling as the RGB variant, for example 2.37 becomes 23, but YUV
            // sharpens the luminance-chrominance representation instead of each RGB channel.
            new UnsharpMaskCommand(Configuration.Amount, (int)(Configuration.Radius * 10),
                Configuration.Threshold, UnsharpMaskCommandColorType.Yuv).Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    public class SelveraUnsharpMaskEffectFactory : ConversionEffectFactoryBase<SelveraUnsharpMaskEffect,SelveraUnsharpMaskEffectConfiguration>
    {
        /// <summary>
        /// No factory-level settings; per-effect values come only through the configuration class
        /// above.
        /// </summary>
        public override void Configure(string factoryConfiguration)
        {
            
        }
    }
}
