/*
 * Sharpens an image in RGB with the imaging library's UnsharpMaskCommand, using a settings object
 * assigned to Configuration. The radius is scaled by 10 and truncated, as in the other unsharp
 * variants. The canvas size is unchanged.
 */
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing.Effects;

namespace QuasaRo.Core.Conversion.Effects
{
    public class UnsharpMaskEffect : IConversionEffect<UnsharpMaskEffectConfiguration>, IRasterImageEffect
    {
        public UnsharpMaskEffectConfiguration Configuration { get; set; }

        public EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec, CanvasInfo canvasInfo, ImageInfo sourceImageInfo, AreaOfInterest areaOfInterest)
        {
            // Configuration must be set before this runs; for example a radius of 0.8 becomes 8.
            var command = new UnsharpMaskCommand(Configuration.Amount, (int)(Configuration.Radius * 10), Configuration.Threshold, UnsharpMaskCommandColorType.Rgb);
            command.Run(image);

            return new EffectResultInfo(canvasInfo);
        }
    }
}
