/*
 * Flips an image with the imaging library's FlipCommand, in the direction chosen in the factory's
 * XML configuration. Configure must be called first. It deserializes the settings that
 * CreateEffect then copies into each new FlipEffect. Flipping leaves the canvas size unchanged.
 */
using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.Xml.Serialization;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace QuasaRo.Core.Conversion.Effects
{
    public class FlipEffect : IRasterImageEffect, IConversionEffect
    {
        /// <summary>
        /// Should horizontal flip be performed (as opposed to vertical).
        /// </summary>
        public bool HorizontalFlip { get; set; }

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
            // HorizontalFlip decides the direction passed to FlipCommand.
            new FlipCommand(HorizontalFlip).Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    public class FlipEffectFactory : IConversionEffectFactory
    {
        #region Implementation of IConversionEffectFactory

        /// <summary>
        /// Stays null until Configure succeeds; CreateEffect depends on it.
        /// </summary>
        private FlipEffectFactoryConfiguration config;

        public void Configure(string factoryConfiguration)
        {
            // The whole factory configuration string is parsed as XML here; the per-effect string
            // passed to CreateEffect is never read.
            config = XmlSerializerUtil.DeserializeFromXml<FlipEffectFactoryConfiguration>(factoryConfiguration);
        }

        public IConversionEffect CreateEffect(string effectConfiguration)
        {
            // Guards against CreateEffect being called before Configure.
            if (config == null)
            {
                throw new ConverterException("FlipEffectFactory has not been configured");
            }

            return new FlipEffect
            {
                HorizontalFlip = config.HorizontalFlip
            };
        }

        #endregion
    }

    public class FlipEffectFactoryConfiguration
    {
        /// <summary>
        /// Bound to the lowercase XML attribute "horizontalFlip"; when it is absent the bool stays
        /// false.
        /// </summary>
        [XmlAttribute("horizontalFlip")]
        public bool HorizontalFlip { get; set; }
    }
}
