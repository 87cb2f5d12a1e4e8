/*
 * Defines the contract every raster effect implements and the size records that effects pass along
 * a chain. An effect receives the current canvas and returns an EffectResultInfo. That result is
 * itself a CanvasInfo, so it can be fed to the next effect. FrameInfo adds the frame's bounds on
 * the canvas, and EffectResultInfo adds an outcome code such as a request to remove the frame.
 */
using System.Drawing;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data.Effects;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ColorConversion;
using Leadtools.ImageProcessing;
using Leadtools.ImageProcessing.Color;
using Leadtools.ImageProcessing.Effects;

namespace QuasaRo.Core.Conversion.Effects
{
    public interface IRasterImageEffect
    {
        /// <summary>
        /// The image is changed in place; the returned info carries the canvas size that later
        /// effects should use.
        /// </summary>
        EffectResultInfo ApplyEffect(RasterImage image, RasterCodecs codec, CanvasInfo canvasInfo, ImageInfo sourceImageInfo, AreaOfInterest areaOfInterest);
    }

    public class FrameInfo : CanvasInfo
    {
        public Rectangle FrameBounds { get; set; }

        public FrameInfo()
        {
            
        }

        public FrameInfo(Rectangle frameBounds, Size canvasSize) : base(canvasSize)
        {
            FrameBounds = frameBounds;
        }
    }

    public class CanvasInfo
    {
        public Size CanvasSize { get; set; }

        public CanvasInfo()
        {
            
        }

        public CanvasInfo(Size canvasSize)
        {
            CanvasSize = canvasSize;
        }
    }

    public class EffectResultInfo : FrameInfo
    {
        public EffectResults Result { get; set; }

        public EffectResultInfo()
        {
        }

        /// <summary>
        /// Copies only the canvas size; frame bounds are left empty and Result keeps its default
        /// value.
        /// </summary>
        public EffectResultInfo(CanvasInfo canvasInfo) : base(Rectangle.Empty, canvasInfo.CanvasSize)
        {
        }

        /// <summary>
        /// Sets only the outcome; canvas size and frame bounds stay at their defaults, so callers
        /// should check Result before using the sizes.
        /// </summary>
        public EffectResultInfo(EffectResults result)
        {
            Result = result;
        }
    }
}
