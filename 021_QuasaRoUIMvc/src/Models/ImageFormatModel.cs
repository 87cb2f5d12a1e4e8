/*
 * Wraps an ImageFormat for editing. It splits the single AspectRatio number into an X:Y pair and
 * exposes the export-metadata effect as a flat enum. The constructor copies the format, derives
 * the pair, then reads the effect. After UI edits, PersistUiChanges folds the pair back into
 * AspectRatio. The colon form of the display setter changes only the pair, so PersistUiChanges
 * must run before AspectRatio reflects it.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib;

namespace QuasaRo.UI.Mvc.Models
{
    [Serializable]
    public class ImageFormatModel : ImageFormat
    {
        /// <summary>
        /// The numerator is a double so that the fallback in UpdateAspectRatioParts can hold a
        /// non-integer ratio over 1.
        /// </summary>
        public double? AspectRatioX { get; set; }

        public int? AspectRatioY { get; set; }

        public string AspectRationDisplayValue
        {
            get
            {
                if (AspectRatioX == null ||
                    AspectRatioY == null || 
                    AspectRatioX.Value <= 0)
                {
                    return "";
                }
                // The "0.##" format drops trailing zeros and rounds to two decimals: X=16, Y=9
                // gives "16:9", and X=1.777, Y=1 gives "1.78:1".
                return AspectRatioX.Value.ToString("0.##") + ":" + AspectRatioY.Value;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }
                // The colon form sets only the two parts, and AspectRatio follows later in
                // PersistUiChanges. Parse throws on a non-numeric piece, such as an empty piece
                // after the colon.
                if (value.Contains(":"))
                {
                    string[] parts = value.Split(':');
                    AspectRatioX = double.Parse(parts[0]);
                    AspectRatioY = int.Parse(parts[1]);
                    return;
                }
                // A plain number is the ratio itself: "1.5" sets AspectRatio to 1.5 and then
                // derives the parts 3:2.
                if (double.TryParse(value, out double dVal))
                {
                    AspectRatio = dVal;
                    UpdateAspectRatioParts();
                    return;
                }
                throw new Exception("Could not parse aspect ratio");
            }
        }

        public string MediaFormatOutputTypeDisplayName => MediaFormatOutputType.GetName();

        public string ExportMetadataTypeDisplayName
        {
            get
            {
                // None yields null instead of a display name.
                if (ExportMetadataType == ExportMetadataTypes.None)
                {
                    return null;
                }

                return ExportMetadataType.GetName();
            }
        }

        public ExportMetadataTypes ExportMetadataType { get; set; }

        /// <summary>
        /// Order matters: the pair is derived from the AspectRatio copied in, and
        /// ExportMetadataType is read from the source format's effects.
        /// </summary>
        public ImageFormatModel(ImageFormat format)
        {
            CopyFrom(format);
            UpdateAspectRatioParts();
            UpdateEffects(format);
        }

        public ImageFormatModel()
        {
        }

        /// <summary>
        /// Finds the smallest denominator from 1 to 9 whose rounded numerator rebuilds AspectRatio
        /// within 0.0001. For example, 1.7777… fails for y=1..8 (2, 2.0, 1.667, 1.75, …) and
        /// matches at y=9, x=16.
        /// </summary>
        private void UpdateAspectRatioParts()
        {
            AspectRatioX = null;
            AspectRatioY = null;
            // A zero or negative ratio leaves both parts null, which the display getter shows as
            // an empty string.
            if (AspectRatio <= 0)
            {
                return;
            }
            double aspectRatio = AspectRatio;
            for (int y = 1; y <= 9; y++)
            {
                int x = (int)Math.Round(y * aspectRatio, 0);
                double rebuilt = 1.0 * x / y;
                if (Math.Abs(aspectRatio - rebuilt) <= 0.0001)
                {
                    AspectRatioX = x;
                    AspectRatioY = y;
                    return;
                }
            }
            // No small fraction matched, so the raw ratio is kept over 1; 2.35 misses every y up
            // to 9 and becomes 2.35:1.
            AspectRatioX = aspectRatio;
            AspectRatioY = 1;
        }

        public void UpdateEffects(ImageFormat format)
        {
            // The type is copied only when the effect exists; otherwise ExportMetadataType keeps
            // whatever value it already had.
            var exportMetadataEffect = format.GetEffect<ExportMetadataEffect>();
            if (exportMetadataEffect != null)
            {
                ExportMetadataType = exportMetadataEffect.ExportMetadataType;
            }
        }

        /// <summary>
        /// Writes the edited pair back as X divided by Y, so 4 and 3 give 1.333…. If either part is
        /// missing or not positive, AspectRatio is left unchanged.
        /// </summary>
        public void PersistUiChanges()
        {
            double aspectRatioX = AspectRatioX ?? 0;
            int aspectRatioY = AspectRatioY ?? 0;
            if (aspectRatioX > 0 &&
                aspectRatioY > 0)
            {
                AspectRatio = aspectRatioX / aspectRatioY;
            }
        }
    }
}
