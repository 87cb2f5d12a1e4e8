using System;
using System.Drawing;

namespace QuasaRo.Core.Lib.Drawing
{
    public static class ImageUtil
    {
        /// <summary>
        /// The flip that undoes the transform an EXIF orientation (tag 274, values 1-8) asks a
        /// viewer to apply; unknown values give no flip.
        /// </summary>
        public static RotateFlipType GetReverseOrientationToFlipType(byte orientation)
        {
            switch (orientation)
            {
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.RotateNoneFlipY;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate270FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate90FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }
            private const int OrientationPropertyId = 274;

        /// <summary>
        /// Turns the stored pixels upright as the EXIF orientation (tag 274) asks, and removes the
        /// tag so that viewers do not turn them again; without the tag nothing changes.
        /// </summary>
        public static void FixOriginalOrientation(this Image image)
        {
            if (Array.IndexOf(image.PropertyIdList, OrientationPropertyId) < 0)
            {
                return;
            }
            var value = image.GetPropertyItem(OrientationPropertyId).Value;
            var orientation = value != null && value.Length > 0 ? value[0] : (byte)1;
            image.RotateFlip(GetOrientationToFlipType(orientation));
            image.RemovePropertyItem(OrientationPropertyId);
        }

        /// <summary>
        /// The flip a viewer applies for an EXIF orientation (values 1-8); unknown values give no
        /// flip.
        /// </summary>
        public static RotateFlipType GetOrientationToFlipType(byte orientation)
        {
            switch (orientation)
            {
                case 2:
                    return RotateFlipType.RotateNoneFlipX;
                case 3:
                    return RotateFlipType.Rotate180FlipNone;
                case 4:
                    return RotateFlipType.RotateNoneFlipY;
                case 5:
                    return RotateFlipType.Rotate90FlipX;
                case 6:
                    return RotateFlipType.Rotate90FlipNone;
                case 7:
                    return RotateFlipType.Rotate270FlipX;
                case 8:
                    return RotateFlipType.Rotate270FlipNone;
                default:
                    return RotateFlipType.RotateNoneFlipNone;
            }
        }
    }
}
