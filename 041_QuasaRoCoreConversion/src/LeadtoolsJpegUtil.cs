/*
 * Limits JPEG save settings so the output never uses a finer chroma subsampling than the source
 * image had. OptimizeSaveParameters reduces the source format to a plain JPEG format with
 * CalculateMinOutputFormat. GetLowestQualityFormat then picks the coarser of that format and the
 * requested one, and the method snaps the bit depth to one allowed for the result. Every
 * comparison goes through ParseJpegChromaSubSamplingType, which sorts format values into
 * subsampling groups ordered by the private enum. The class keeps no state.
 */
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    internal static class LeadtoolsJpegUtil
    {
        /// <summary>
        /// Builds and returns a new SaveParameters, leaving the passed one unchanged. Example:
        /// source Jpeg422 and target Jpeg give a minimum of Jpeg422, and ranks 2 versus 3 pick
        /// Jpeg422; BitsPerPixel 32 then becomes 24.
        /// </summary>
        public static SaveParameters OptimizeSaveParameters(SaveParameters saveParameters, RasterImageFormat targetFormat)
        {
            var originalFormat = saveParameters.OutputFormat;
            var bitsPerPixel = saveParameters.BitsPerPixel;

            // A target outside the JPEG groups ranks 4 (NonJpeg), so the minimum format wins and
            // the output becomes JPEG anyway. A JPEG-family target such as TifJpeg411 can still
            // win here, and it then reaches the throwing default below.
            targetFormat = GetLowestQualityFormat(CalculateMinOutputFormat(originalFormat), targetFormat);

            switch (targetFormat)
            {
                case RasterImageFormat.Jpeg411:
                case RasterImageFormat.Jpeg422:
                    // Subsampled formats allow only 8 or 24 bits, so a 12-bit source becomes 24.
                    if (bitsPerPixel <= 8) { bitsPerPixel = 8; }
                    else { bitsPerPixel = 24; }
                    break;
                case RasterImageFormat.Jpeg:
                    // Rounds up to the next allowed depth. Example: 10 becomes 12, 14 becomes 16,
                    // and 0 or any negative value becomes 8.
                    if (bitsPerPixel <= 8) { bitsPerPixel = 8; }
                    else if (bitsPerPixel <= 12) { bitsPerPixel = 12; }
                    else if (bitsPerPixel <= 16) { bitsPerPixel = 16; }
                    else { bitsPerPixel = 24; }
                    break;
                default:
                    // Only the three plain JPEG formats get past this switch.
                    throw new System.NotSupportedException($"Output format {targetFormat} is not supported");
            }
            return new SaveParameters { BitsPerPixel = bitsPerPixel, OutputFormat = targetFormat };
        }

        /// <summary>
        /// Get lowest quality format from the two specified ones.
        /// </summary>
        public static RasterImageFormat GetLowestQualityFormat(RasterImageFormat f1, RasterImageFormat f2)
        {
            var subType1 = ParseJpegChromaSubSamplingType(f1);
            var subType2 = ParseJpegChromaSubSamplingType(f2);
            // On equal rank f2 is returned, so OptimizeSaveParameters keeps the requested target
            // when it is in the same group as the source.
            if (subType1 >= subType2) { return f2; }
            return f1;
        }

        /// <summary>
        /// A NonJpeg source falls to the default and yields plain Jpeg, so a non-JPEG source puts
        /// no limit on subsampling.
        /// </summary>
        public static RasterImageFormat CalculateMinOutputFormat(RasterImageFormat originalFormat)
        {
            var subType = ParseJpegChromaSubSamplingType(originalFormat);

            switch (subType)
            {
                case JpegChromaSubSamplingType.Jpeg411:
                    return RasterImageFormat.Jpeg411;
                case JpegChromaSubSamplingType.Jpeg422:
                    return RasterImageFormat.Jpeg422;
                default:
                    return RasterImageFormat.Jpeg;
            }
        }

        public static bool IsJpeg(RasterImageFormat format)
        {
            // True for every format listed in the three groups, TIFF variants included.
            return ParseJpegChromaSubSamplingType(format) != JpegChromaSubSamplingType.NonJpeg;
        }

        /// <summary>
        /// Maps a format to its subsampling group. Values are matched one by one, so a format
        /// missing from these lists is treated as non-JPEG.
        /// </summary>
        static JpegChromaSubSamplingType ParseJpegChromaSubSamplingType(RasterImageFormat format)
        {
            switch (format)
            {
                // 411
                case RasterImageFormat.Jpeg411:
                case RasterImageFormat.TifJpeg411:
                case (RasterImageFormat)101:
                case (RasterImageFormat)152:
                case (RasterImageFormat)172:
                case (RasterImageFormat)326:
                case (RasterImageFormat)331:
                case (RasterImageFormat)378:
                case (RasterImageFormat)392:
                case (RasterImageFormat)395:
                    return JpegChromaSubSamplingType.Jpeg411;

                // 422
                case RasterImageFormat.Jpeg422:
                case RasterImageFormat.TifJpeg422:
                case (RasterImageFormat)151:
                case (RasterImageFormat)173:
                case (RasterImageFormat)325:
                case (RasterImageFormat)332:
                case (RasterImageFormat)357:
                case (RasterImageFormat)358:
                case (RasterImageFormat)379:
                case (RasterImageFormat)393:
                case (RasterImageFormat)396:
                    return JpegChromaSubSamplingType.Jpeg422;

                // jpeg (all default to yuv 444)
                case RasterImageFormat.Cmp:
                case RasterImageFormat.Jpeg:
                case RasterImageFormat.TifJpeg:
                case (RasterImageFormat)82:
                case (RasterImageFormat)83:
                case (RasterImageFormat)98:
                case (RasterImageFormat)115:
                case (RasterImageFormat)127:
                case (RasterImageFormat)128:
                case (RasterImageFormat)138:
                case (RasterImageFormat)139:
                case (RasterImageFormat)150:
                case (RasterImageFormat)161:
                case (RasterImageFormat)163:
                case (RasterImageFormat)164:
                case (RasterImageFormat)165:
                case (RasterImageFormat)166:
                case (RasterImageFormat)167:
                case (RasterImageFormat)171:
                case (RasterImageFormat)182:
                case (RasterImageFormat)183:
                case (RasterImageFormat)187:
                case (RasterImageFormat)188:
                case (RasterImageFormat)269:
                case (RasterImageFormat)270:
                case (RasterImageFormat)271:
                case (RasterImageFormat)272:
                case (RasterImageFormat)276:
                case (RasterImageFormat)293:
                case (RasterImageFormat)294:
                case (RasterImageFormat)323:
                case (RasterImageFormat)324:
                case (RasterImageFormat)330:
                case (RasterImageFormat)345:
                case (RasterImageFormat)347:
                case (RasterImageFormat)353:
                case (RasterImageFormat)354:
                case (RasterImageFormat)355:
                case (RasterImageFormat)356:
                case (RasterImageFormat)367:
                case (RasterImageFormat)368:
                case (RasterImageFormat)377:
                case (RasterImageFormat)383:
                case (RasterImageFormat)384:
                case (RasterImageFormat)388:
                case (RasterImageFormat)389:
                case (RasterImageFormat)390:
                case (RasterImageFormat)391:
                case (RasterImageFormat)394:
                    return JpegChromaSubSamplingType.Jpeg;
                default:
                    // Any value not listed above lands here, and GetLowestQualityFormat then ranks
                    // it highest.
                    return JpegChromaSubSamplingType.NonJpeg;
            }
        }


        /// <summary>
        /// Based on visual inspections
        /// </summary>
        private enum JpegChromaSubSamplingType
        {
            /// <summary>
            /// The numeric order is the quality rank that GetLowestQualityFormat compares with
            /// &gt;=. Reordering these values changes which format wins.
            /// </summary>
            Jpeg411 = 1,
            Jpeg422 = 2,
            Jpeg = 3,
            NonJpeg = 4,
        }
    }
}
