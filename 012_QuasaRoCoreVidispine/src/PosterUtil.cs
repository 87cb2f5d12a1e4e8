/*
 * Derives poster times and poster image encodings for thumbnails. A poster time comes from a
 * format's last trim effect or from a poster URI's version segment, whose optional time-base
 * suffix ParseTimeBaseConstant turns into a multiplier. All members are static and share only the
 * logger.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;

namespace QuasaRo.Core.Vidispine
{
    public static class PosterUtil
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(VidispineConverterEngine));

        /// <summary>
        /// Takes the Start of the last TrimEffect, so later trims override earlier ones (trims
        /// starting at 5 then 12 give 12); with no trim it falls back to 2.
        /// </summary>
        public static double ParsePosterTimeFromFormat(TransformableFormat format)
        {
            var posterTime = 2d;
            var trim = format.Effects.OfType<TrimEffect>().LastOrDefault();
            if (trim != null)
            {
                posterTime = trim.Start;
            }

            return posterTime;
        }

        /// <summary>
        /// Null or empty gives null, meaning no scaling; the named constants match
        /// case-insensitively; anything else is read as denominator[:numerator] and yields
        /// numerator / denominator.
        /// </summary>
        internal static double? ParseTimeBaseConstant(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }
            switch (value.ToUpper())
            {
                // PAL
                case "PAL":
                {
                    return 0.04;
                }
                // NTSC
                case "NTSC":
                {
                    return 0.03336666666666667;
                }
                // NTSC30
                case "NTSC30":
                {
                    return 1d / 30d;
                }
                default:
                {
                    // Example: "25" gives 1/25 = 0.04, "30000:1001" gives 1001/30000; a second
                    // colon or a non-integer part throws QuasaRoException.
                    var values = value.Split(':');
                    if (values.Length > 2)
                    {
                        throw new QuasaRoException("Unable to parse Time base constant " + value + ". Should be on format { denominator }[:{ numerator }]");
                    }

                    if (!int.TryParse(values[0], out var denominator))
                    {
                        throw new QuasaRoException("Unable to parse denominator from Time base constant " + value + ". Should be on format { denominator }[:{ numerator }]");
                    }

                    var numerator = 1;
                    if (values.Length == 2 && !int.TryParse(values[1], out numerator))
                    {
                        throw new QuasaRoException("Unable to parse numerator from Time base constant " + value + ". Should be on format { denominator }[:{ numerator }]");
                    }

                    // Floating-point division, so a denominator of 0 gives infinity or NaN rather
                    // than an exception.
                    return 1d * numerator / denominator;
                }
            }
        }

        /// <summary>
        /// Example: "version=3/50@PAL" gives 50 × 0.04 = 2, while "version=3/12.5" has an empty
        /// time-base group, hence a null factor, and returns 12.5. Without a version segment it
        /// logs a warning and returns null.
        /// </summary>
        public static double? ParsePosterTimeFromUri(string posterUri)
        {
            var uriMatch = Regex.Match(posterUri, @"version=[\d]+\/(?<value>[\d\.]+)(?:@(?<timeBase>[A-Z0-9:]+))?");
            if (!uriMatch.Success)
            {
                Log.Warn("Unknown version format for poster uri " + posterUri);
                return null;
            }

            // Forces a dot as decimal separator so parsing does not depend on the current culture.
            var nfi = new NumberFormatInfo
            {
                NumberDecimalSeparator = "."
            };
            var value = double.Parse(uriMatch.Groups["value"].Value, nfi);
            var timeBase = ParseTimeBaseConstant(uriMatch.Groups["timeBase"].Value);
            if (timeBase.HasValue)
            {
                value = value * timeBase.Value;
            }

            return value;
        }

        /// <summary>
        /// Jpeg, Image and Mp4 output types become "jpeg", every other type "png"; null input
        /// throws ArgumentNullException.
        /// </summary>
        public static string GetPosterFormat(ThumbnailFormat thumbnailFormat)
        {
            if (null == thumbnailFormat)
            {
                throw new ArgumentNullException(nameof(thumbnailFormat));
            }

            var outputType = thumbnailFormat.CalculateOutputType();
            switch (outputType)
            {
                case MediaFormatOutputTypes.Jpeg:
                case MediaFormatOutputTypes.Image:
                case MediaFormatOutputTypes.Mp4:
                    return "jpeg";
                default:
                    return "png";
            }
        }
    }
}
