using System;
using System.Runtime.InteropServices;

namespace Valnomex.Google.LibWebP
{
    /// <summary>The libwebp calls used (simple encoding and decoding API).</summary>
    internal static class NativeMethods
    {
        const string Library = "libwebp";

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern int WebPGetInfo(byte[] data, UIntPtr dataSize, out int width, out int height);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr WebPDecodeBGRA(byte[] data, UIntPtr dataSize, out int width, out int height);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern UIntPtr WebPEncodeBGRA(byte[] bgra, int width, int height, int stride, float qualityFactor, out IntPtr output);

        [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
        public static extern void WebPFree(IntPtr pointer);
    }
}
