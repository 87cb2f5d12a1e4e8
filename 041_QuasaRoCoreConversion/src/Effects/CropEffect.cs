/*
 * Crops a raster image, which may be a single frame of an animation, to a configured rectangle
 * given in canvas coordinates. CalculateCropCommand asks ResizeUtil to turn that canvas rectangle
 * into a rectangle on this frame and to work out where the frame lands on the new canvas.
 * ApplyEffect runs the crop and moves the frame's animation offset. It also shifts the area of
 * interest to match.
 */
using System;
using System.Drawing;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Data.Effects;
using QuasaRo.Core.Common.Logging;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ImageProcessing;

namespace QuasaRo.Core.Conversion.Effects
{
    public class CropEffectInfo : FrameInfo
    {
        /// <summary>
        /// The rectangle to cut from the frame itself, as opposed to the canvas-level rectangle in
        /// the configuration.
        /// </summary>
        public Rectangle CropRectangle { get; set; }
    }

    /// <summary>
    /// Class containing logic to create the crop effect
    /// </summary>
    public class LeadtoolsCropEffect : IConversionEffect<QuasaRo.Common.Data.Effects.CropEffect>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<CropEffect>

        /// <summary>
        /// Configuration needed by the effect
        /// </summary>
        public QuasaRo.Common.Data.Effects.CropEffect Configuration { get; set; }

        public LeadtoolsCropEffect(QuasaRo.Common.Data.Effects.CropEffect configuration)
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
        /// <param name="canvasInfo"></param>
        /// <param name="sourceImageInfo"></param>
        /// <returns>EffectResults.Ok if successful</returns>
        public EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec,
            CanvasInfo canvasInfo, ImageInfo sourceImageInfo, AreaOfInterest areaOfInterest)
        {
            // The configured rectangle is in canvas coordinates, for example X=10, Y=20,
            // Width=100, Height=50.
            var cropRectangle = new Rectangle(Configuration.X, Configuration.Y, Configuration.Width, Configuration.Height);

            Size sourceSize = new Size(image.Width, image.Height);
            // The frame's bounds on the canvas: its animation offset plus its own pixel size.
            Rectangle sourceFrame = new Rectangle(image.AnimationOffset.X, image.AnimationOffset.Y, image.Width, image.Height);
            var cropInfo = CalculateCropCommand(cropRectangle, new FrameInfo(sourceFrame, canvasInfo.CanvasSize));
            // An empty adjusted rectangle means nothing of this frame is kept, so the caller is
            // asked to drop the frame rather than crop it.
            if (cropInfo.CropRectangle == Rectangle.Empty)
            {
                return new EffectResultInfo(EffectResults.RemoveFrame);
            }

            new CropCommand(cropInfo.CropRectangle.ToLeadRect()).Run(image);

            // The area of interest is adjusted with the frame size before cropping and the
            // configured canvas rectangle, not the per-frame one.
            areaOfInterest?.AdjustForCrop(sourceSize, cropRectangle);

            // Repositions the frame on the new, smaller canvas using the location computed by
            // ResizeUtil.
            image.AnimationOffset = cropInfo.FrameBounds.Location.ToLeadPoint();
            return new EffectResultInfo(cropInfo);
        }

        public static CropEffectInfo CalculateCropCommand(Rectangle cropRectangle, FrameInfo frameInfo)
        {
            // Captured before the ref call below can change cropRectangle, so the new canvas keeps
            // the configured size (100x50 in the example) even when the frame's crop is smaller.
            Size finalSize = cropRectangle.Size;
            var frameLocation = ResizeUtil.AdjustCropAndFindOffsetForFrameBounds(frameInfo.FrameBounds, ref cropRectangle);

            return new CropEffectInfo
            {
                CropRectangle = cropRectangle,
                FrameBounds = new Rectangle(frameLocation, cropRectangle.Size),
                CanvasSize = finalSize,
            };
        }

        #endregion
    }
}
