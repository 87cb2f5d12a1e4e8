/*
 * Converts an image to grayscale in place with the imaging library's GrayScaleExtendedCommand,
 * which takes no settings. The returned canvas size is the incoming one. GrayscaleEffectFactory
 * has nothing to configure and ignores the effect configuration string. It simply creates a new
 * GrayscaleEffect on each call.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;
using Leadtools.ImageProcessing.Color;

namespace QuasaRo.Core.Conversion.Effects
{
    public class GrayscaleEffect : IRasterImageEffect, IConversionEffect
    {         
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
            // Changes only the pixel data; width and height are untouched, which is why the same
            // canvas can be returned.
            new GrayScaleExtendedCommand().Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    public class GrayscaleEffectFactory : IConversionEffectFactory
    {
        #region Implementation of IConversionEffectFactory

        public void Configure(string factoryConfiguration)
        {

        }

        public IConversionEffect CreateEffect(string effectConfiguration)
        {
            return new GrayscaleEffect();
        }

        #endregion
    }
}
