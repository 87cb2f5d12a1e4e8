/*
 * Changes image brightness by a configured amount, using the imaging library's
 * ChangeIntensityCommand. BrightnessEffectConfiguration is the XML-bound settings object, and
 * BrightnessEffect reads it when it is applied. BrightnessEffectFactory builds effects through the
 * shared generic factory base and has no factory-level settings of its own. The canvas is passed
 * through unchanged.
 */
using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing.Color;

namespace QuasaRo.Core.Conversion.Effects
{
    public class BrightnessEffectConfiguration
    {
        /// <summary>
        /// Unlike the lowercase attribute names in the sibling configurations, this one is
        /// capitalised "Brightness", so XML must match that exact case.
        /// </summary>
        [XmlAttribute("Brightness")]
        public int Brightness { get; set; }
    }

    public class BrightnessEffect : IConversionEffect<BrightnessEffectConfiguration>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<BrightnessEffectConfiguration>

        public BrightnessEffectConfiguration Configuration { get; set; }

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
            // Configuration is dereferenced directly, so it must be assigned before ApplyEffect
            // runs or a NullReferenceException follows.
            new ChangeIntensityCommand(Configuration.Brightness).Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    public class BrightnessEffectFactory : ConversionEffectFactoryBase<BrightnessEffect, BrightnessEffectConfiguration>
    {
        #region Overrides of ConversionEffectFactoryBase<BrightnessEffect,BrightnessEffectConfiguration>

        /// <summary>
        /// No factory-level settings exist; each effect gets its own settings only through its
        /// configuration.
        /// </summary>
        public override void Configure(string factoryConfiguration)
        {

        }

        #endregion
    }
}
