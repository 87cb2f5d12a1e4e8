using System;
using System.Drawing;
using System.Xml.Serialization;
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
    /// <summary>
    /// Class containing logic to create the scaled image
    /// This will generally assume cropped version of source image, which can (will) also be scaled.
    /// The source image being the cropImage if present
    /// </summary>
    public class LeadtoolsResizeEffect : IConversionEffect<QuasaRo.Common.Data.Effects.ResizeEffect>, IRasterImageEffect
    {
        #region Implementation of IConversionEffect<ResizeEffect>

        /// <summary>
        /// Configuration needed by the effect.
        /// </summary>
        public QuasaRo.Common.Data.Effects.ResizeEffect Configuration
        {
            get;
            set;
        }

        public LeadtoolsResizeEffect(QuasaRo.Common.Data.Effects.ResizeEffect configuration)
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
            var canvasSize = canvasInfo.CanvasSize;
            // Dropping the area of interest affects both the crop calculation and the inner crop
            // effect.
            if (Configuration.IgnoreAreaOfInterest)
            {
                areaOfInterest = null;
            }
            // This is the crop the resize mode needs before scaling. An empty rectangle means no
            // crop is needed.
            ResizeUtil.Rect targetCropRectangle = ResizeUtil.GetCropRectangle(canvasSize.Width, canvasSize.Height,
                Configuration.Width, Configuration.Height, Configuration.ResizeMode, areaOfInterest);
            if (!targetCropRectangle.IsEmpty)
            {
                // The crop runs through the crop effect so that the animation offset and canvas
                // size stay consistent.
                var cropEffect = new LeadtoolsCropEffect(new QuasaRo.Common.Data.Effects.CropEffect(targetCropRectangle.ToRectangle()));
                EffectResultInfo effectResult = cropEffect.ApplyEffect(image, codec, canvasInfo, sourceImageInfo, areaOfInterest);
                // RemoveFrame and any other result other than Ok end the resize for this frame.
                if (effectResult.Result != EffectResults.Ok)
                {
                    return effectResult;
                }
                // Scale factors below are computed from the post-crop canvas.
                canvasInfo = effectResult;
                canvasSize = canvasInfo.CanvasSize;
            }


            RasterSizeFlags rasterSizeFlags;
            if (image.OriginalFormat == RasterImageFormat.Png)
            {
                // Transparency comes from the source info, and the bit depth is the source's, not
                // the current image's.
                if ((sourceImageInfo.CodecsImageInfo != null && sourceImageInfo.CodecsImageInfo.HasAlpha) || image.Transparent)
                {
                    //if <= 8 bits per pixel, we use nearest neighbour, as it add an additional color to the color table.
                    //Nearest neighbour does not add an additional color, as it works on the indexed values, which means
                    // that we are able to keep the alpha bit
                    if (sourceImageInfo.BitsPerPixel <= 8)
                    {
                        rasterSizeFlags = RasterSizeFlags.None;
                    }
                    else
                    {
                        rasterSizeFlags = RasterSizeFlags.Resample;
                    }
                }
                else
                {
                    rasterSizeFlags = RasterSizeFlags.Bicubic;
                }
            }
            else if (image.OriginalFormat == RasterImageFormat.Gif)
            {
                // A GIF with a transparent color, or one marked transparent, is resampled instead
                // of bicubic-scaled.
                if ((image.TransparentColor.ToRgb() != 0) || (image.Transparent))
                {
                    rasterSizeFlags = RasterSizeFlags.Resample;
                }
                else
                {
                    rasterSizeFlags = RasterSizeFlags.Bicubic;
                }
            }
            else
            {
                rasterSizeFlags = RasterSizeFlags.Bicubic;
            }

            // For animated webp, Rasterdefaultio doesn't respect the AnimationOffset, hence resizing can be wrong
            // in combination with effects like fit which will try to slightly adjust the frame (< 2px). Therefore
            // in this case we resize the frame of the gif itself, to keep it stable. Only issue is that it will affect
            // any quality differences between gif and normal images.
            if (image.OriginalFormat == RasterImageFormat.Gif && image.PageCount > 1)
            {
                rasterSizeFlags = RasterSizeFlags.None;
            }

            // The target canvas size, which is what the returned canvas uses.
            Size imageSize = ResizeUtil.GetImageSize(canvasSize.Width, canvasSize.Height,
                Configuration.Width, Configuration.Height, Configuration.ResizeMode);
            // Per-axis scale factors. For example, a 400x200 canvas sized to 200x100 gives 0.5 and
            // 0.5.
            double xFactory = (1.0 * imageSize.Width) / canvasSize.Width;
            double yFactory = (1.0 * imageSize.Height) / canvasSize.Height;

            var animationPointSource = image.AnimationOffset;
            // Floor keeps the scaled offset at or before its exact position. For example, at 0.5
            // an offset of (31,11) becomes (15,5).
            int animationPointX = (int)Math.Floor(animationPointSource.X * xFactory);
            int animationPointY = (int)Math.Floor(animationPointSource.Y * yFactory);


            // Math.Round rounds halves to even. For example, at 0.5 a width of 101 gives 50 and a
            // width of 99 gives 50.
            int width = (int)Math.Round(image.Width * xFactory);
            int height = (int)Math.Round(image.Height * yFactory);

            // The frame is dropped when it scales to nothing or its offset lands outside the new
            // canvas.
            if (width <= 0 || height <= 0 || animationPointX >= imageSize.Width || animationPointY >= imageSize.Height)
            {
                return new EffectResultInfo(EffectResults.RemoveFrame);
            }
            var sizeCommand = new SizeCommand(width, height, rasterSizeFlags);
            sizeCommand.Run(image);
            // Set after SizeCommand runs, so the frame sits at its scaled position.
            image.AnimationOffset = new LeadPoint(animationPointX, animationPointY);
            return new EffectResultInfo(new CanvasInfo(imageSize));
        }
        #endregion
    }
}
