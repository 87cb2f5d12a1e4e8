using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace QuasaRo.Core.Conversion;

/// <summary>
/// Pairs a new 32bpp ARGB target with the bitmap it replaces. Dispose releases the graphics and the
/// source but not the target, which the caller keeps.
/// </summary>
internal sealed class DrawingContext : IDisposable {
    public Graphics Graphics { get; }

    public Bitmap Bitmap { get; }

    public Bitmap SourceBitmap { get; }

    public DrawingContext(Bitmap sourceBitmap, int width, int height) {
        this.SourceBitmap = sourceBitmap;
        Bitmap = CreateBitmapWithSameDpi(width, height, this.SourceBitmap);
        Graphics = CreateGraphicsFromImage(Bitmap);
    }

    private static Graphics CreateGraphicsFromImage(Image img) {
        var graphics = Graphics.FromImage(img);
        
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        // SourceOver makes drawn pixels blend onto a background that was already cleared.
        graphics.CompositingMode = CompositingMode.SourceOver;
        
        return graphics;
    }

    private static Bitmap CreateBitmapWithSameDpi(int width, int height, Image orgBitmap) {
        if (orgBitmap == null) throw new ArgumentNullException(nameof(orgBitmap));

        var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
        
        // Copying the resolution keeps the DPI set on the first bitmap through every redraw. Mono's libgdiplus reads a
        // JPEG without density units (e.g. a video server's poster) as 0 dpi, which SetResolution refuses: the default stays.
        if (orgBitmap.HorizontalResolution > 0 && orgBitmap.VerticalResolution > 0)
            bmp.SetResolution(orgBitmap.HorizontalResolution, orgBitmap.VerticalResolution);
        return bmp;

    }

    public void Dispose() {
        Graphics?.Dispose();
        SourceBitmap?.Dispose();
    }
}
