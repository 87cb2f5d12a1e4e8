// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): ICC colour
// conversion for matrix/TRC RGB profiles (such as sRGB and Adobe RGB), and embedded profile reading.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Leadtools.Codecs;

namespace Leadtools.ColorConversion
{
    [Flags]
    public enum ConversionMethodFlags
    {
        None = 0,
        IccProfile = 4,
    }

    public enum ConversionColorFormat
    {
        Rgb = 2,
        Bgr = 4,
    }

    public class ConversionParameters
    {
        public ConversionMethodFlags Method { get; set; }
        public ConversionMethodFlags ActiveMethod { get; set; }
        public byte[] InputProfileData { get; set; }
        public byte[] OutputProfileData { get; set; }
    }

    public class IccProfileExtended
    {
        public byte[] Data { get; private set; }

        /// <summary>Reads the profile embedded in the image at the stream's current position (JPEG, PNG; TIFF page 1).</summary>
        public void ReadFromImage(Stream stream, int pageNumber)
        {
            Data = Read(stream) ?? throw new RasterException(RasterExceptionCode.Failure, "The image has no ICC profile");
        }

        public static bool ImageHasIccProfile(Stream stream, int pageNumber) => Read(stream) != null;

        static byte[] Read(Stream stream)
        {
            var data = RasterCodecs.ReadToEnd(stream);
            var profile = ImageFile.ReadIcc(data);
            if (profile != null || ImageFile.Detect(data) != RasterImageFormat.Tif)
            {
                return profile;
            }
            using (var bitmap = new Bitmap(new MemoryStream(data)))
            {
                // System.Drawing exposes the TIFF profile as property 0x8773.
                return bitmap.PropertyIdList.Contains(0x8773) ? bitmap.GetPropertyItem(0x8773).Value : null;
            }
        }
    }

    /// <summary>
    /// Converts pixels from the input to the output profile through the XYZ connection space. Only
    /// RGB matrix/TRC profiles are supported; others make Start throw.
    /// </summary>
    public class RasterColorConverterEngine : IDisposable
    {
        MatrixTrcProfile _input, _output;
        double[,] _matrix;
        ConversionColorFormat _inputFormat, _outputFormat;

        public void Start(ConversionColorFormat inputFormat, ConversionColorFormat outputFormat, ConversionParameters parameters)
        {
            if (parameters == null || !parameters.ActiveMethod.HasFlag(ConversionMethodFlags.IccProfile))
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "Only ICC profile conversion is supported");
            }
            _input = MatrixTrcProfile.Parse(parameters.InputProfileData);
            _output = MatrixTrcProfile.Parse(parameters.OutputProfileData);
            _matrix = Multiply(Invert(_output.Matrix), _input.Matrix);
            _inputFormat = inputFormat;
            _outputFormat = outputFormat;
        }

        /// <summary>
        /// Converts width x height 32-bit pixels read from the buffer (at the byte offset) into the
        /// destination's current page, keeping its alpha.
        /// </summary>
        public void ConvertToImage(IntPtr sourceBuffer, int sourceOffset, RasterImage destinationImage, int width, int height, int inputAlign, int outputAlign)
        {
            if (_matrix == null)
            {
                throw new InvalidOperationException("Start has not been called");
            }
            var frame = destinationImage.Current;
            if (width != frame.Width || height != frame.Height)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "Size does not match the destination image");
            }
            var pixels = new int[width * height];
            Marshal.Copy(sourceBuffer + sourceOffset, pixels, 0, pixels.Length);
            var inCurves = Enumerable.Range(0, 3).Select(c => Enumerable.Range(0, 256).Select(v => _input.Curves[c].Apply(v / 255.0)).ToArray()).ToArray();
            var outCurves = Enumerable.Range(0, 3).Select(c => _output.Curves[c].InverseTable(4096)).ToArray();
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                int a = (p >> 16) & 0xFF, b = (p >> 8) & 0xFF, c = p & 0xFF;
                // Memory order B, G, R (Bgr) unless the caller said the buffer is R, G, B.
                int r = _inputFormat == ConversionColorFormat.Rgb ? c : a, g = b, bl = _inputFormat == ConversionColorFormat.Rgb ? a : c;
                double lr = inCurves[0][r], lg = inCurves[1][g], lb = inCurves[2][bl];
                var rgb = new int[3];
                for (int k = 0; k < 3; k++)
                {
                    double v = _matrix[k, 0] * lr + _matrix[k, 1] * lg + _matrix[k, 2] * lb;
                    v = v < 0 ? 0 : v > 1 ? 1 : v;
                    rgb[k] = outCurves[k][(int)Math.Round(v * 4095)];
                }
                int hi = _outputFormat == ConversionColorFormat.Rgb ? rgb[2] : rgb[0];
                int lo = _outputFormat == ConversionColorFormat.Rgb ? rgb[0] : rgb[2];
                frame.Argb[i] = (frame.Argb[i] & unchecked((int)0xFF000000)) | (hi << 16) | (rgb[1] << 8) | lo;
            }
        }

        public void Stop()
        {
            _matrix = null;
        }

        public void Dispose()
        {
            Stop();
        }

        static double[,] Multiply(double[,] a, double[,] b)
        {
            var r = new double[3, 3];
            for (int i = 0; i < 3; i++)
                for (int j = 0; j < 3; j++)
                    for (int k = 0; k < 3; k++)
                        r[i, j] += a[i, k] * b[k, j];
            return r;
        }

        static double[,] Invert(double[,] m)
        {
            double det = m[0, 0] * (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) - m[0, 1] * (m[1, 0] * m[2, 2] - m[1, 2] * m[2, 0]) + m[0, 2] * (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]);
            if (Math.Abs(det) < 1e-12)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "The output profile matrix cannot be inverted");
            }
            var r = new double[3, 3];
            r[0, 0] = (m[1, 1] * m[2, 2] - m[1, 2] * m[2, 1]) / det;
            r[0, 1] = (m[0, 2] * m[2, 1] - m[0, 1] * m[2, 2]) / det;
            r[0, 2] = (m[0, 1] * m[1, 2] - m[0, 2] * m[1, 1]) / det;
            r[1, 0] = (m[1, 2] * m[2, 0] - m[1, 0] * m[2, 2]) / det;
            r[1, 1] = (m[0, 0] * m[2, 2] - m[0, 2] * m[2, 0]) / det;
            r[1, 2] = (m[0, 2] * m[1, 0] - m[0, 0] * m[1, 2]) / det;
            r[2, 0] = (m[1, 0] * m[2, 1] - m[1, 1] * m[2, 0]) / det;
            r[2, 1] = (m[0, 1] * m[2, 0] - m[0, 0] * m[2, 1]) / det;
            r[2, 2] = (m[0, 0] * m[1, 1] - m[0, 1] * m[1, 0]) / det;
            return r;
        }
    }

    internal sealed class ToneCurve
    {
        double[] _table;
        int _type = -1;
        double[] _p;

        public static ToneCurve Parse(byte[] d, int offset)
        {
            var sig = System.Text.Encoding.ASCII.GetString(d, offset, 4);
            var curve = new ToneCurve();
            if (sig == "curv")
            {
                int count = (int)MatrixTrcProfile.U32(d, offset + 8);
                if (count == 0) { curve._type = 0; curve._p = new[] { 1.0 }; }
                else if (count == 1) { curve._type = 0; curve._p = new[] { MatrixTrcProfile.U16(d, offset + 12) / 256.0 }; }
                else curve._table = Enumerable.Range(0, count).Select(i => MatrixTrcProfile.U16(d, offset + 12 + 2 * i) / 65535.0).ToArray();
                return curve;
            }
            if (sig == "para")
            {
                curve._type = MatrixTrcProfile.U16(d, offset + 8);
                int[] counts = { 1, 3, 4, 5, 7 };
                if (curve._type > 4) throw new RasterException(RasterExceptionCode.FeatureNotSupported, "Unknown parametric curve");
                curve._p = Enumerable.Range(0, counts[curve._type]).Select(i => MatrixTrcProfile.S15(d, offset + 12 + 4 * i)).ToArray();
                return curve;
            }
            throw new RasterException(RasterExceptionCode.FeatureNotSupported, "Unsupported tone curve type " + sig);
        }

        public double Apply(double x)
        {
            if (_table != null)
            {
                double pos = x * (_table.Length - 1);
                int i = Math.Min((int)pos, _table.Length - 2);
                return _table[i] + (_table[i + 1] - _table[i]) * (pos - i);
            }
            var p = _p;
            switch (_type)
            {
                case 0: return Math.Pow(x, p[0]);
                case 1: return x >= -p[2] / p[1] ? Math.Pow(p[1] * x + p[2], p[0]) : 0;
                case 2: return x >= -p[2] / p[1] ? Math.Pow(p[1] * x + p[2], p[0]) + p[3] : p[3];
                case 3: return x >= p[4] ? Math.Pow(p[1] * x + p[2], p[0]) : p[3] * x;
                default: return x >= p[4] ? Math.Pow(p[1] * x + p[2], p[0]) + p[5] : p[3] * x + p[6];
            }
        }

        /// <summary>Byte values for linear inputs 0..1 in the given number of steps (the curve is increasing).</summary>
        public int[] InverseTable(int steps)
        {
            const int samples = 4096;
            var forward = Enumerable.Range(0, samples).Select(i => Apply(i / (double)(samples - 1))).ToArray();
            var result = new int[steps];
            int j = 0;
            for (int s = 0; s < steps; s++)
            {
                double y = s / (double)(steps - 1);
                while (j < samples - 1 && forward[j + 1] < y) j++;
                double x = j / (double)(samples - 1);
                if (j < samples - 1 && forward[j + 1] > forward[j])
                {
                    x += Math.Max(0, Math.Min(1, (y - forward[j]) / (forward[j + 1] - forward[j]))) / (samples - 1);
                }
                result[s] = (int)Math.Round(Math.Max(0, Math.Min(1, x)) * 255);
            }
            return result;
        }
    }

    internal sealed class MatrixTrcProfile
    {
        public double[,] Matrix = new double[3, 3];
        public ToneCurve[] Curves = new ToneCurve[3];

        internal static uint U32(byte[] d, int o) => (uint)(d[o] << 24 | d[o + 1] << 16 | d[o + 2] << 8 | d[o + 3]);
        internal static int U16(byte[] d, int o) => d[o] << 8 | d[o + 1];
        internal static double S15(byte[] d, int o) => (int)U32(d, o) / 65536.0;

        public static MatrixTrcProfile Parse(byte[] data)
        {
            if (data == null || data.Length < 132 || System.Text.Encoding.ASCII.GetString(data, 16, 4) != "RGB ")
            {
                throw new RasterException(RasterExceptionCode.FeatureNotSupported, "Only RGB ICC profiles are supported");
            }
            var tags = new System.Collections.Generic.Dictionary<string, int>();
            uint count = U32(data, 128);
            for (int i = 0; i < count && 132 + 12 * i + 12 <= data.Length; i++)
            {
                int o = 132 + 12 * i;
                tags[System.Text.Encoding.ASCII.GetString(data, o, 4)] = (int)U32(data, o + 4);
            }
            var profile = new MatrixTrcProfile();
            string[] columns = { "rXYZ", "gXYZ", "bXYZ" }, curves = { "rTRC", "gTRC", "bTRC" };
            for (int c = 0; c < 3; c++)
            {
                if (!tags.TryGetValue(columns[c], out var xyz) || !tags.TryGetValue(curves[c], out var trc))
                {
                    throw new RasterException(RasterExceptionCode.FeatureNotSupported, "Only matrix/TRC ICC profiles are supported");
                }
                for (int k = 0; k < 3; k++)
                {
                    profile.Matrix[k, c] = S15(data, xyz + 8 + 4 * k);
                }
                profile.Curves[c] = ToneCurve.Parse(data, trc);
            }
            return profile;
        }
    }
}
