// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): only the types and
// members QuasaRo calls, doing the work with System.Drawing.
using System;

namespace Leadtools
{
    public struct LeadPoint
    {
        public LeadPoint(int x, int y) { X = x; Y = y; }
        public int X { get; set; }
        public int Y { get; set; }
    }

    public struct LeadSize
    {
        public LeadSize(int width, int height) { Width = width; Height = height; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    public struct LeadRect
    {
        public LeadRect(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public LeadRect(LeadPoint location, LeadSize size) : this(location.X, location.Y, size.Width, size.Height) { }
        public int X { get; set; }
        public int Y { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
    }

    /// <summary>An RGB colour; ToRgb/FromRgb use the COLORREF layout 0x00BBGGRR.</summary>
    public struct RasterColor
    {
        public RasterColor(int r, int g, int b) { R = (byte)r; G = (byte)g; B = (byte)b; }
        public byte R { get; set; }
        public byte G { get; set; }
        public byte B { get; set; }
        public static RasterColor White => new RasterColor(255, 255, 255);
        public static RasterColor FromRgb(int rgb) => new RasterColor(rgb & 0xFF, (rgb >> 8) & 0xFF, (rgb >> 16) & 0xFF);
        public int ToRgb() => R | (G << 8) | (B << 16);
        internal int ToArgb() => unchecked((int)0xFF000000) | (R << 16) | (G << 8) | B;
        public override string ToString() => $"R={R} G={G} B={B}";
    }

    public enum RasterSizeFlags { None = 0, Resample = 2, Bicubic = 4 }

    public enum RasterByteOrder { Rgb = 0, Bgr = 1, Gray = 2 }

    public enum RasterDitheringMethod { None = 0 }

    public enum RasterRegionCombineMode { Set = 0, SetNot = 5 }

    public enum RasterExceptionCode { Failure = -1, InvalidParameter = -13, FileFormat = -9, FeatureNotSupported = -1300 }

    public class RasterException : Exception
    {
        public RasterException(RasterExceptionCode code) : this(code, GetDefaultMessage(code)) { }

        public RasterException(RasterExceptionCode code, string message) : base(message) { Code = code; }

        public RasterException(RasterExceptionCode code, string message, Exception inner) : base(message, inner) { Code = code; }

        public RasterExceptionCode Code { get; }

        static string GetDefaultMessage(RasterExceptionCode code)
        {
            switch (code)
            {
                case RasterExceptionCode.Failure: return "Function not successful";
                case RasterExceptionCode.FileFormat: return "Invalid file format";
                case RasterExceptionCode.InvalidParameter: return "Invalid parameter passed";
                default: return "Feature not supported";
            }
        }
    }

    /// <summary>
    /// This stand-in has no licensing of its own: SetLicense checks nothing, stores nothing and
    /// unlocks nothing.
    /// </summary>
    public static class RasterSupport
    {
        public static void SetLicense(byte[] licenseBuffer, string developerKey)
        {
        }
    }
}
