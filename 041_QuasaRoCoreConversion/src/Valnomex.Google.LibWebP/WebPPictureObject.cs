using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Valnomex.Google.LibWebP
{
    /// <summary>Pixels to encode or as decoded: 32-bit BGRA rows without padding.</summary>
    public class WebPPictureObject : IDisposable
    {
        public WebPPictureObject(Bitmap bitmap)
        {
            if (bitmap == null)
            {
                throw new ArgumentNullException(nameof(bitmap));
            }
            Width = bitmap.Width;
            Height = bitmap.Height;
            Pixels = new byte[Width * Height * 4];
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, Pixels, y * Width * 4, Width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
        }

        internal WebPPictureObject(int width, int height, byte[] pixels)
        {
            Width = width;
            Height = height;
            Pixels = pixels;
        }

        public int Width { get; }
        public int Height { get; }
        internal byte[] Pixels { get; private set; }

        public Bitmap ConvertToBitmap()
        {
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(Pixels, y * Width * 4, data.Scan0 + y * data.Stride, Width * 4);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }

        public void Dispose()
        {
            Pixels = null;
        }
    }
}
