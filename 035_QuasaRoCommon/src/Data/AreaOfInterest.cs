using System;
using System.Drawing;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// The part of an image that matters most, kept when the image is cropped. X, Y, Width and
    /// Height are fractions (0..1) of the image's width and height, so the area holds for every
    /// size of the image. Stored as JSON in the AreaOfInterest metadata.
    /// </summary>
    [Serializable]
    public class AreaOfInterest
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public AreaOfInterest()
        {
        }

        /// <summary>
        /// Takes a region in pixels of an image of imageWidth x imageHeight pixels.
        /// </summary>
        public AreaOfInterest(int x, int y, int width, int height, int imageWidth, int imageHeight)
        {
            if (imageWidth <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(imageWidth));
            }
            if (imageHeight <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(imageHeight));
            }
            X = (double)x / imageWidth;
            Y = (double)y / imageHeight;
            Width = (double)width / imageWidth;
            Height = (double)height / imageHeight;
        }

        public AreaOfInterest(AreaOfInterest areaOfInterest)
        {
            X = areaOfInterest.X;
            Y = areaOfInterest.Y;
            Width = areaOfInterest.Width;
            Height = areaOfInterest.Height;
        }

        /// <summary>
        /// Makes the area relative to the cropped image: the part of it inside the crop is kept.
        /// When the crop leaves none of it, the area becomes the whole cropped image.
        /// </summary>
        public void AdjustForCrop(Size sourceSize, Rectangle cropRectangle)
        {
            if (cropRectangle.Width <= 0 || cropRectangle.Height <= 0)
            {
                return;
            }
            var left = X * sourceSize.Width;
            var top = Y * sourceSize.Height;
            var right = left + Width * sourceSize.Width;
            var bottom = top + Height * sourceSize.Height;

            left = Math.Max(left, cropRectangle.Left);
            top = Math.Max(top, cropRectangle.Top);
            right = Math.Min(right, cropRectangle.Right);
            bottom = Math.Min(bottom, cropRectangle.Bottom);

            if (right <= left || bottom <= top)
            {
                X = 0;
                Y = 0;
                Width = 1;
                Height = 1;
                return;
            }
            X = (left - cropRectangle.Left) / cropRectangle.Width;
            Y = (top - cropRectangle.Top) / cropRectangle.Height;
            Width = (right - left) / cropRectangle.Width;
            Height = (bottom - top) / cropRectangle.Height;
        }
    }
}
