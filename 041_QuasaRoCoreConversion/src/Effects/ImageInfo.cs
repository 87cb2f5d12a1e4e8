/*
 * Captures bits per pixel, pixel size and original format from a source image once, so effects can
 * consult them after the image has been changed. It also holds the codec-level info for the same
 * image. Disposing this object disposes that codec info, so the holder owns it.
 */
using System;
using System.Drawing;
using Leadtools;
using Leadtools.Codecs;

namespace QuasaRo.Core.Conversion.Effects
{
    public sealed class ImageInfo : IDisposable
    {
        #region Constructor(s)

        public ImageInfo(RasterImage image, CodecsImageInfo imageInfo)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }
            // Read at construction time; later changes to the image are not reflected here.
            BitsPerPixel = image.BitsPerPixel;
            Size = new Size(image.Width, image.Height);
            OriginalFormat = image.OriginalFormat;
            CodecsImageInfo = imageInfo;
        }

        #endregion

        #region Properties

        public int BitsPerPixel { get; }
        public Size Size { get; }
        public RasterImageFormat OriginalFormat { get; }
        public CodecsImageInfo CodecsImageInfo { get; }
        #endregion

        #region Implementation of IDisposable

        public void Dispose()
        {
            // Null codec info is allowed and simply skipped.
            CodecsImageInfo?.Dispose();
        }

        #endregion
    }
}
