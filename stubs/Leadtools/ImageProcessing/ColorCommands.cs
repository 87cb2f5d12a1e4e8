// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): colour commands on
// the image's current page; the alpha channel is left as it is.
using System;

namespace Leadtools.ImageProcessing.Color
{
    internal static class Pixels
    {
        public static int Clamp(double v) => v < 0 ? 0 : v > 255 ? 255 : (int)Math.Round(v);

        /// <summary>Applies a channel mapping to R, G and B of every pixel.</summary>
        public static void Map(RasterImage image, Func<int, int> map)
        {
            var lut = new int[256];
            for (int i = 0; i < 256; i++)
            {
                lut[i] = map(i);
            }
            var pixels = image.Current.Argb;
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                pixels[i] = (p & unchecked((int)0xFF000000)) | (lut[(p >> 16) & 0xFF] << 16) | (lut[(p >> 8) & 0xFF] << 8) | lut[p & 0xFF];
            }
        }

        public static int Luminance(int p) => (((p >> 16) & 0xFF) * 300 + ((p >> 8) & 0xFF) * 590 + (p & 0xFF) * 110) / 1000;
    }

    public enum AutoColorLevelCommandType
    {
        Level = 0,
        Contrast = 1,
    }

    [Flags]
    public enum AutoColorLevelCommandFlags
    {
        None = 0,
    }

    /// <summary>Contrast: stretches the luminance range (0.5% cut at each end) to 0..255 on every channel.</summary>
    public class AutoColorLevelCommand : RasterCommand
    {
        public AutoColorLevelCommand(AutoColorLevelCommandType type, AutoColorLevelCommandFlags flags)
        {
            Type = type;
            Flags = flags;
        }

        public AutoColorLevelCommandType Type { get; set; }
        public AutoColorLevelCommandFlags Flags { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var pixels = image.Current.Argb;
            var histogram = new int[256];
            foreach (var p in pixels)
            {
                histogram[Pixels.Luminance(p)]++;
            }
            int cut = pixels.Length / 200, low = 0, high = 255;
            for (int sum = 0; low < 255 && (sum += histogram[low]) <= cut; low++) { }
            for (int sum = 0; high > 0 && (sum += histogram[high]) <= cut; high--) { }
            if (high <= low)
            {
                return;
            }
            Pixels.Map(image, v => Pixels.Clamp((v - low) * 255.0 / (high - low)));
        }
    }

    /// <summary>Contrast from -1000 (flat gray) to 1000 (maximum) around the middle gray.</summary>
    public class ChangeContrastCommand : RasterCommand
    {
        public ChangeContrastCommand(int contrast)
        {
            Contrast = contrast;
        }

        public int Contrast { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            int c = Math.Max(-1000, Math.Min(999, Contrast));
            double factor = c >= 0 ? 1000.0 / (1000 - c) : (1000.0 + c) / 1000;
            Pixels.Map(image, v => Pixels.Clamp((v - 127.5) * factor + 127.5));
        }
    }

    /// <summary>Brightness from -1000 (black) to 1000 (white).</summary>
    public class ChangeIntensityCommand : RasterCommand
    {
        public ChangeIntensityCommand(int brightness)
        {
            Brightness = brightness;
        }

        public int Brightness { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            int b = Math.Max(-1000, Math.Min(1000, Brightness));
            Pixels.Map(image, v => Pixels.Clamp(v + 255.0 * b / 1000));
        }
    }

    /// <summary>Gray from the weighted channels (factors in thousandths); the image becomes 8-bit gray.</summary>
    public class GrayScaleExtendedCommand : RasterCommand
    {
        public int RedFactor { get; set; } = 300;
        public int GreenFactor { get; set; } = 590;
        public int BlueFactor { get; set; } = 110;

        protected override void RunCommand(RasterImage image)
        {
            var pixels = image.Current.Argb;
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                int gray = Pixels.Clamp((((p >> 16) & 0xFF) * RedFactor + ((p >> 8) & 0xFF) * GreenFactor + (p & 0xFF) * BlueFactor) / 1000.0);
                pixels[i] = (p & unchecked((int)0xFF000000)) | (gray << 16) | (gray << 8) | gray;
            }
            if (image.BitsPerPixel <= 24)
            {
                image.BitsPerPixel = 8;
                image.Order = RasterByteOrder.Gray;
            }
        }
    }
}

namespace Leadtools.ImageProcessing.Effects
{
    using Leadtools.ImageProcessing.Color;

    public enum UnsharpMaskCommandColorType
    {
        None = 0,
        Rgb = 1,
        Yuv = 2,
    }

    /// <summary>
    /// Sharpens by Amount percent of the difference to a Gaussian blur of Radius tenths of a pixel,
    /// where the difference reaches Threshold. Rgb works on each channel, Yuv on the luminance only.
    /// </summary>
    public class UnsharpMaskCommand : RasterCommand
    {
        public UnsharpMaskCommand(int amount, int radius, int threshold, UnsharpMaskCommandColorType colorType)
        {
            Amount = amount;
            Radius = radius;
            Threshold = threshold;
            ColorType = colorType;
        }

        public int Amount { get; set; }
        public int Radius { get; set; }
        public int Threshold { get; set; }
        public UnsharpMaskCommandColorType ColorType { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var frame = image.Current;
            double sigma = Math.Max(0.1, Radius / 10.0);
            double amount = Amount / 100.0;
            int n = frame.Argb.Length;
            if (ColorType == UnsharpMaskCommandColorType.Yuv)
            {
                var y = new double[n];
                for (int i = 0; i < n; i++) y[i] = Pixels.Luminance(frame.Argb[i]);
                var blurred = Blur(y, frame.Width, frame.Height, sigma);
                for (int i = 0; i < n; i++)
                {
                    double diff = y[i] - blurred[i];
                    if (Math.Abs(diff) < Threshold) continue;
                    int p = frame.Argb[i];
                    double delta = diff * amount;
                    frame.Argb[i] = (p & unchecked((int)0xFF000000)) | (Pixels.Clamp(((p >> 16) & 0xFF) + delta) << 16) |
                                    (Pixels.Clamp(((p >> 8) & 0xFF) + delta) << 8) | Pixels.Clamp((p & 0xFF) + delta);
                }
                return;
            }
            var result = (int[])frame.Argb.Clone();
            for (int shift = 0; shift <= 16; shift += 8)
            {
                var channel = new double[n];
                for (int i = 0; i < n; i++) channel[i] = (frame.Argb[i] >> shift) & 0xFF;
                var blurred = Blur(channel, frame.Width, frame.Height, sigma);
                for (int i = 0; i < n; i++)
                {
                    double diff = channel[i] - blurred[i];
                    if (Math.Abs(diff) < Threshold) continue;
                    result[i] = (result[i] & ~(0xFF << shift)) | (Pixels.Clamp(channel[i] + diff * amount) << shift);
                }
            }
            Array.Copy(result, frame.Argb, n);
        }

        static double[] Blur(double[] values, int width, int height, double sigma)
        {
            int r = (int)Math.Ceiling(sigma * 3);
            var kernel = new double[2 * r + 1];
            double sum = 0;
            for (int i = -r; i <= r; i++) sum += kernel[i + r] = Math.Exp(-i * i / (2 * sigma * sigma));
            for (int i = 0; i < kernel.Length; i++) kernel[i] /= sum;
            var tmp = new double[values.Length];
            var output = new double[values.Length];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double v = 0;
                    for (int k = -r; k <= r; k++) v += kernel[k + r] * values[y * width + Math.Max(0, Math.Min(width - 1, x + k))];
                    tmp[y * width + x] = v;
                }
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    double v = 0;
                    for (int k = -r; k <= r; k++) v += kernel[k + r] * tmp[Math.Max(0, Math.Min(height - 1, y + k)) * width + x];
                    output[y * width + x] = v;
                }
            return output;
        }
    }
}
