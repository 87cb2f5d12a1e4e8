/*
 * Pairs a Leadtools raster output format with a bits-per-pixel value, as a mutable value type
 * copied on assignment.
 */
using Leadtools;

namespace QuasaRo.Core.Conversion
{
    struct SaveParameters
    {
        public RasterImageFormat OutputFormat { get; set; }
        public int BitsPerPixel { get; set; }

        public SaveParameters(RasterImageFormat outputFormat, int bitsPerPixel)
        {
            OutputFormat = outputFormat;
            BitsPerPixel = bitsPerPixel;
        }        
    }
}
