using System.Xml.Serialization;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing.Color;

namespace QuasaRo.Core.Conversion.Effects
{
    public class ContrastEffectConfiguration
    {
        /// <summary>
        /// Read from the lowercase XML attribute "contrast".
        /// </summary>
        [XmlAttribute("contrast")]
        public int Contrast { get; set; }
    }

    /// <summary>
    /// Configuration must be set before ApplyEffect, because it is dereferenced without a check.
    /// </summary>
    public class ContrastEffect : IConversionEffect<ContrastEffectConfiguration>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<ContrastEffectConfiguration>

        public ContrastEffectConfiguration Configuration { get; set; }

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
        public EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec, CanvasInfo canvasInfo,
                                            ImageInfo sourceImageInfo, AreaOfInterest areaOfInterest)
        {
            // The value is passed unchanged to ChangeContrastCommand, which decides the valid
            // range. The canvas size is not changed.
            new ChangeContrastCommand(Configuration.Contrast).Run(image);
            return new EffectResultInfo(canvasInfo);
        }

        #endregion
    }

    public class ContrastEffectFactory : ConversionEffectFactoryBase<ContrastEffect, ContrastEffectConfiguration>
    {
        /// <summary>
        /// Configures factory configuration.
        /// An example could be talling the factory which effects to provide 
        /// </summary>
        /// <param name="factoryConfiguration">The factory configuration string.</param>
        public override void Configure(string factoryConfiguration)
        {

        }
    }
}
