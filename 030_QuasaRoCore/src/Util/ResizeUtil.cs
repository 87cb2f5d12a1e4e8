using System;
using System.Drawing;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Conversion
{
    public static class ResizeUtil
    {
        /// <summary>
        /// Rectangle whose setters either keep the stored aspect ratio, by recomputing the other
        /// side, or recompute the ratio from both sides.
        /// </summary>
        public class Rect
        {
            private readonly bool _retainAspectRatio;
            private double _aspectRatio;
            private int _width;
            private int _height;

            public int Width
            {
                get => _width;
                private set
                {
                    _width = value;
                    // Keep aspect ratio or height
                    if (_retainAspectRatio)
                    {
                        // Keeps the ratio with rounding. For example, with a ratio of 16/9, a
                        // width of 400 gives a height of 225.
                        _height = (int)Math.Round(_width / _aspectRatio);
                    }
                    else
                    {
                        _aspectRatio = (double)_width / _height;
                    }
                }
            }
            public int Height
            {
                get => _height;
                private set
                {
                    _height = value;
                    // Keep aspect ratio or width
                    if (_retainAspectRatio)
                    {
                        _width = (int)Math.Round(_height * _aspectRatio);
                    }
                    else
                    {
                        _aspectRatio = (double)_width / _height;
                    }
                }
            }
            public int XOffset { get; set; }
            public int YOffset { get; set; }

            public bool IsEmpty
            {
                get
                {
                    if (Width == 0 && Height == 0 && XOffset == 0 && YOffset == 0)
                    {
                        return true;
                    }

                    return false;
                }
            }

            public Rect(int width, int height, bool retainAspectRatio): this()
            {
                _width = width;
                _height = height;
                _retainAspectRatio = retainAspectRatio;
                _aspectRatio = (double)_width / _height;
            }

            /// <summary>
            /// Built with the ratio not retained, so each setter recomputes the aspect ratio from
            /// the current width and height.
            /// </summary>
            public Rect(int xOffset, int yOffset, int width, int height) : this()
            {
                XOffset = xOffset;
                YOffset = yOffset;
                Width = width;
                Height = height;
            }

            public Rect()
            {

            }

            /// <summary>
            /// Fits this rectangle inside the bounds. The width is matched first, and the height is
            /// clamped only if the first step overflowed the bounds. The instance itself is changed
            /// and returned.
            /// </summary>
            public Rect FitInside(Rect boundingRect)
            {
                Width = boundingRect.Width; // Height is calculated to retain aspect ratio (if set)

                // Height is wrong, and we have something sensible to change
                if (Height > boundingRect.Height || Width > boundingRect.Width)
                {
                    Height = boundingRect.Height; //Width is calculated to retain aspect (if set)
                }

                return this;
            }

            public Rectangle ToRectangle()
            {
                return new Rectangle(XOffset, YOffset, Width, Height);
            }

            protected bool Equals(Rect other)
            {
                return _width == other._width && _height == other._height && XOffset == other.XOffset && YOffset == other.YOffset && _aspectRatio.Equals(other._aspectRatio) && _retainAspectRatio.Equals(other._retainAspectRatio);
            }

            public override bool Equals(object obj)
            {
                if (obj is null) return false;
                if (ReferenceEquals(this, obj)) return true;
                return obj.GetType() == GetType() && Equals((Rect)obj);
            }

            public override int GetHashCode()
            {
                unchecked
                {
                    var hashCode = _width;
                    hashCode = (hashCode * 397) ^ _height;
                    hashCode = (hashCode * 397) ^ XOffset;
                    hashCode = (hashCode * 397) ^ YOffset;
                    hashCode = (hashCode * 397) ^ _aspectRatio.GetHashCode();
                    hashCode = (hashCode * 397) ^ _retainAspectRatio.GetHashCode();
                    return hashCode;
                }
            }

            public override string ToString()
            {
                return $"{{x={XOffset},y={YOffset},w={Width},h={Height}}}";
            }
        }

        public static Size GetImageSize(int orgWidth, int orgHeight, IResizeFormat format)
        {
            double aspectRatio = format.AspectRatio;

            // A zero aspect ratio combined with KeepAspectRatio falls back to the original image
            // proportions, which requires both sides to be positive.
            if (Math.Abs(aspectRatio) < .000001 && format.KeepAspectRatio && orgHeight > 0 && orgWidth > 0)
            {
                aspectRatio = (double)orgWidth / orgHeight;
            }

            return GetImageSize(orgWidth, orgHeight, format.Width ?? 0, format.Height ?? 0, aspectRatio);
        }

        public static Size GetImageSize(int orgWidth, int orgHeight, int maxWidth, int maxHeight, ResizeMode resizeMode)
        {
            // An unknown original size returns the requested maximums unchanged.
            if (orgWidth == 0 && orgHeight == 0)
            {
                return new Size(maxWidth, maxHeight);
            }

            double aspectRatio = 0;

            int origAspectRatioWidth = orgWidth;
            int origAspectRatioHeight = orgHeight;

            switch (resizeMode)
            {
                case ResizeMode.ScaleToFit:
                    if (orgWidth > 0 && orgHeight > 0)
                        aspectRatio = (double)orgWidth / orgHeight;
                    break;
                case ResizeMode.ScaleToFill:
                    if (maxWidth > 0 && maxHeight > 0)
                    {
                        aspectRatio = (double)maxWidth / maxHeight;
                    }
                    else if (orgWidth > 0 && orgHeight > 0)
                    {
                        aspectRatio = (double)orgWidth / orgHeight;
                    }
                    else
                    {
                        break;
                    }


                    // Optimal mode scales the original up until it reaches the maximum width or
                    // height. For example, a 200x100 image with a 400x400 maximum and a ratio of 1
                    // becomes 400x400 before fitting.
                    if (origAspectRatioWidth < maxWidth)
                    {
                        // Scale towards that the width passes the max width value
                        origAspectRatioWidth = maxWidth;
                        origAspectRatioHeight = (int)Math.Round(origAspectRatioWidth / aspectRatio);
                    }
                    else if (origAspectRatioHeight < maxHeight)
                    {
                        // Scale towards that the height passes the max height value
                        origAspectRatioHeight = maxHeight;
                        origAspectRatioWidth = (int)Math.Round(origAspectRatioHeight * aspectRatio);
                    }

                    break;
            }

            return GetImageSize(origAspectRatioWidth, origAspectRatioHeight, maxWidth, maxHeight, aspectRatio);
        }

        public static Size GetImageSize(int orgWidth, int orgHeight, int maxWidth, int maxHeight, double aspectRatio)
        {
            int x = maxWidth > 0 ? Math.Min(orgWidth, maxWidth) : orgWidth;
            int y = maxHeight > 0 ? Math.Min(orgHeight, maxHeight) : orgHeight;
            if (aspectRatio > 0)
            {
                var boundingRect = new Rect(x, y, false);
                // The large reference size keeps rounding error small before the rectangle is
                // fitted. For example, an 800x600 image with a 400x400 maximum and a ratio of 16/9
                // becomes 10000x5625, which fits to 400x225.
                var aspectRect = new Rect(10000, (int)Math.Round(10000 / aspectRatio), true);
                var fittedRect = aspectRect.FitInside(boundingRect);
                x = fittedRect.Width;
                y = fittedRect.Height;
            }
            return new Size(x, y);
        }

        public static Rect GetCropRectangle(IResizeFormat format, int imageWidth, int imageHeight, AreaOfInterest areaOfInterest)
        {
            var aspectRatio = format.AspectRatio;

            return GetCropRectangle(imageWidth, imageHeight, aspectRatio, areaOfInterest);
        }

        /// <summary>
        /// Centres a crop of the given ratio on the image, or on the area-of-interest centre when
        /// one is given. Only the axis that is too long is offset. A ratio of zero or less returns
        /// an empty Rect.
        /// </summary>
        private static Rect GetCropRectangle(int imageWidth, int imageHeight, double aspectRatio, AreaOfInterest areaOfInterest)
        {
            if (aspectRatio > 0)
            {
                var cropSize = GetImageSize(imageWidth, imageHeight, imageWidth, imageHeight, aspectRatio);

                var cropX = 0;
                var cropY = 0;

                if (cropSize.Width < imageWidth)
                {
                    if (areaOfInterest != null)
                    {
                        // Area-of-interest values are fractions of the image size. For example,
                        // with a 1000x500 image and a 500-wide crop, X=0.9 and Width=0.1 give
                        // 950-250=700, which is clamped to 500.
                        double areaOfInterestX = (areaOfInterest.X + areaOfInterest.Width / 2) * imageWidth - ((double)cropSize.Width / 2);
                        areaOfInterestX = Math.Max(0, areaOfInterestX); // It must be >= 0
                        areaOfInterestX = Math.Min(imageWidth - cropSize.Width, areaOfInterestX); // The crop element must fit inside the image
                        cropX = (int)Math.Round(areaOfInterestX);
                    }
                    else
                    {
                        // Centred crop. For example, (1000-500)/2 gives an offset of 250.
                        cropX = (int)((imageWidth - cropSize.Width) / 2E0);
                    }
                }
                else if (cropSize.Height < imageHeight)
                {
                    if (areaOfInterest != null)
                    {
                        double areaOfInterestY = (areaOfInterest.Y + areaOfInterest.Height / 2) * imageHeight - ((double)cropSize.Height / 2);
                        areaOfInterestY = Math.Max(0, areaOfInterestY); // It must be >= 0
                        areaOfInterestY = Math.Min(imageHeight - cropSize.Height, areaOfInterestY); //The crop element must fit inside the image
                        cropY = (int)Math.Round(areaOfInterestY);
                    }
                    else
                    {
                        cropY = (int)((imageHeight - cropSize.Height) / 2E0);
                    }
                }

                return new Rect(cropX, cropY, cropSize.Width, cropSize.Height);
            }

            return new Rect();
        }

        public static Rect GetCropRectangle(int imageWidth, int imageHeight, int maxWidth, int maxHeight, ResizeMode resizeMode, AreaOfInterest areaOfInterest)
        {
            // Only Optimal mode crops. Other modes, and Optimal mode without both maximums, return
            // an empty Rect.
            if (resizeMode == ResizeMode.ScaleToFill)
            {
                double aspectRatio = 0;
                if (maxWidth > 0 && maxHeight > 0)
                {
                    aspectRatio = (double)maxWidth / maxHeight;
                }

                return GetCropRectangle(imageWidth, imageHeight, aspectRatio, areaOfInterest);
            }

            return new Rect();
        }

        /// <summary>
        /// Between cropRectangle and the frameBounds adjust the cropRectangle to match only the part of the frameBounds.
        /// </summary>
        public static Point AdjustCropAndFindOffsetForFrameBounds(Rectangle frameBounds, ref Rectangle cropRectangle)
        {
            // The offsets are taken before Intersect, because Intersect moves the crop origin.
            int xOffset = frameBounds.X - cropRectangle.X;
            int yOffset = frameBounds.Y - cropRectangle.Y;
            cropRectangle.Intersect(frameBounds);
            if (cropRectangle.Width == 0 || cropRectangle.Height == 0)
            {
                cropRectangle = Rectangle.Empty;
                return Point.Empty;
            }

            if (xOffset < 0)
            {
                cropRectangle.X = -1 * xOffset;
                xOffset = 0;
            }
            else
            {
                cropRectangle.X = 0;
            }

            if (yOffset < 0)
            {
                cropRectangle.Y = -1 * yOffset;
                yOffset = 0;
            }
            else
            {
                cropRectangle.Y = 0;
            }

            return new Point(xOffset, yOffset);
        }
    }
}
