// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): geometry and colour
// depth commands, each working on the image's current page.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Linq;

namespace Leadtools.ImageProcessing
{
    public abstract class RasterCommand
    {
        public void Run(RasterImage image)
        {
            if (image == null)
            {
                throw new ArgumentNullException(nameof(image));
            }
            RunCommand(image);
        }

        protected abstract void RunCommand(RasterImage image);

        internal static Frame Draw(int width, int height, int background, Action<Graphics> draw)
        {
            using (var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(System.Drawing.Color.FromArgb(background));
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;
                    draw(g);
                }
                return Frame.FromBitmap(bitmap);
            }
        }
    }

    /// <summary>Resizes: None = nearest neighbour, Resample = bilinear, Bicubic = bicubic.</summary>
    public class SizeCommand : RasterCommand
    {
        public SizeCommand(int width, int height, RasterSizeFlags flags)
        {
            Width = width;
            Height = height;
            Flags = flags;
        }

        public int Width { get; set; }
        public int Height { get; set; }
        public RasterSizeFlags Flags { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            if (Width <= 0 || Height <= 0)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "Invalid size " + Width + "x" + Height);
            }
            var source = image.Current;
            var mode = Flags.HasFlag(RasterSizeFlags.Bicubic) ? InterpolationMode.HighQualityBicubic
                : Flags.HasFlag(RasterSizeFlags.Resample) ? InterpolationMode.HighQualityBilinear
                : InterpolationMode.NearestNeighbor;
            using (var src = source.ToBitmap())
            using (var attributes = new ImageAttributes())
            {
                attributes.SetWrapMode(WrapMode.TileFlipXY);
                image.ReplaceCurrent(Draw(Width, Height, 0, g =>
                {
                    g.InterpolationMode = mode;
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(src, new Rectangle(0, 0, Width, Height), 0, 0, src.Width, src.Height, GraphicsUnit.Pixel, attributes);
                }));
            }
        }
    }

    public class CropCommand : RasterCommand
    {
        public CropCommand(LeadRect rectangle)
        {
            Rectangle = rectangle;
        }

        public LeadRect Rectangle { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var source = image.Current;
            var r = System.Drawing.Rectangle.Intersect(new Rectangle(Rectangle.X, Rectangle.Y, Rectangle.Width, Rectangle.Height),
                new Rectangle(0, 0, source.Width, source.Height));
            if (r.Width <= 0 || r.Height <= 0)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "The crop rectangle is outside the image");
            }
            var frame = new Frame(r.Width, r.Height);
            for (int y = 0; y < r.Height; y++)
            {
                Array.Copy(source.Argb, (r.Y + y) * source.Width + r.X, frame.Argb, y * r.Width, r.Width);
            }
            image.ReplaceCurrent(frame);
        }
    }

    [Flags]
    public enum RotateCommandFlags
    {
        None = 0,
        Resize = 1,
    }

    /// <summary>Rotates clockwise by Angle hundredths of a degree; Resize grows the page to hold the result.</summary>
    public class RotateCommand : RasterCommand
    {
        public RotateCommand(int angle, RotateCommandFlags flags, RasterColor fillColor)
        {
            Angle = angle;
            Flags = flags;
            FillColor = fillColor;
        }

        public int Angle { get; set; }
        public RotateCommandFlags Flags { get; set; }
        public RasterColor FillColor { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var source = image.Current;
            double degrees = Angle / 100.0;
            double radians = degrees * Math.PI / 180;
            int width = source.Width, height = source.Height;
            if (Flags.HasFlag(RotateCommandFlags.Resize))
            {
                double cos = Math.Abs(Math.Cos(radians)), sin = Math.Abs(Math.Sin(radians));
                width = (int)Math.Round(source.Width * cos + source.Height * sin);
                height = (int)Math.Round(source.Width * sin + source.Height * cos);
            }
            using (var src = source.ToBitmap())
            {
                image.ReplaceCurrent(Draw(width, height, FillColor.ToArgb(), g =>
                {
                    g.InterpolationMode = Angle % 9000 == 0 ? InterpolationMode.NearestNeighbor : InterpolationMode.HighQualityBicubic;
                    g.TranslateTransform(width / 2f, height / 2f);
                    g.RotateTransform((float)degrees);
                    g.TranslateTransform(-source.Width / 2f, -source.Height / 2f);
                    g.DrawImage(src, 0, 0, source.Width, source.Height);
                }));
            }
        }
    }

    /// <summary>Horizontal = true mirrors left to right; false flips top to bottom.</summary>
    public class FlipCommand : RasterCommand
    {
        public FlipCommand(bool horizontal)
        {
            Horizontal = horizontal;
        }

        public bool Horizontal { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var f = image.Current;
            var result = new Frame(f.Width, f.Height);
            for (int y = 0; y < f.Height; y++)
            {
                for (int x = 0; x < f.Width; x++)
                {
                    int sx = Horizontal ? f.Width - 1 - x : x;
                    int sy = Horizontal ? y : f.Height - 1 - y;
                    result.Argb[y * f.Width + x] = f.Argb[sy * f.Width + sx];
                }
            }
            image.ReplaceCurrent(result);
        }
    }

    public class FillCommand : RasterCommand
    {
        public FillCommand(RasterColor color)
        {
            Color = color;
        }

        public RasterColor Color { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var argb = Color.ToArgb();
            var pixels = image.Current.Argb;
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = argb;
            }
        }
    }

    public enum ColorResolutionCommandMode
    {
        None = 0,
        InPlace = 1,
    }

    [Flags]
    public enum ColorResolutionCommandPaletteFlags
    {
        None = 0,
        UsePaletteColors = 0x10,
    }

    /// <summary>
    /// Changes the colour depth: up to 24 bpp drops the alpha channel; 8 bpp or less with a palette and
    /// UsePaletteColors maps each pixel to the nearest palette colour; 8 bpp Gray order makes it gray.
    /// </summary>
    public class ColorResolutionCommand : RasterCommand
    {
        public ColorResolutionCommand()
        {
            Order = RasterByteOrder.Bgr;
        }

        public ColorResolutionCommand(ColorResolutionCommandMode mode, int bitsPerPixel, RasterByteOrder order, RasterDitheringMethod ditheringMethod,
            ColorResolutionCommandPaletteFlags paletteFlags, RasterColor[] palette)
        {
            Mode = mode;
            BitsPerPixel = bitsPerPixel;
            Order = order;
            DitheringMethod = ditheringMethod;
            PaletteFlags = paletteFlags;
            Palette = palette;
        }

        public ColorResolutionCommandMode Mode { get; set; }
        public int BitsPerPixel { get; set; }
        public RasterByteOrder Order { get; set; }
        public RasterDitheringMethod DitheringMethod { get; set; }
        public ColorResolutionCommandPaletteFlags PaletteFlags { get; set; }
        public RasterColor[] Palette { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            if (BitsPerPixel <= 0)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "Invalid bits per pixel " + BitsPerPixel);
            }
            var pixels = image.Current.Argb;
            var palette = BitsPerPixel <= 8 && Palette != null && PaletteFlags.HasFlag(ColorResolutionCommandPaletteFlags.UsePaletteColors)
                ? Palette.Select(c => c.ToArgb()).ToArray()
                : null;
            for (int i = 0; i < pixels.Length; i++)
            {
                int p = pixels[i];
                if (BitsPerPixel <= 24)
                {
                    p |= unchecked((int)0xFF000000);
                }
                if (palette != null)
                {
                    p = Nearest(palette, p);
                }
                else if (BitsPerPixel <= 8 && Order == RasterByteOrder.Gray)
                {
                    int gray = (((p >> 16) & 0xFF) * 300 + ((p >> 8) & 0xFF) * 590 + (p & 0xFF) * 110) / 1000;
                    p = unchecked((int)0xFF000000) | (gray << 16) | (gray << 8) | gray;
                }
                pixels[i] = p;
            }
            image.BitsPerPixel = BitsPerPixel;
            if (BitsPerPixel <= 8 && Order == RasterByteOrder.Gray)
            {
                image.Order = RasterByteOrder.Gray;
            }
            else if (image.Order == RasterByteOrder.Gray && BitsPerPixel >= 24)
            {
                image.Order = RasterByteOrder.Bgr;
            }
            if (palette != null)
            {
                image.Palette = (RasterColor[])Palette.Clone();
            }
        }

        static int Nearest(int[] palette, int p)
        {
            int best = palette[0], bestDistance = int.MaxValue;
            foreach (var c in palette)
            {
                int dr = ((c >> 16) & 0xFF) - ((p >> 16) & 0xFF);
                int dg = ((c >> 8) & 0xFF) - ((p >> 8) & 0xFF);
                int db = (c & 0xFF) - (p & 0xFF);
                int d = dr * dr + dg * dg + db * db;
                if (d < bestDistance) { bestDistance = d; best = c; }
            }
            return best;
        }
    }

    /// <summary>
    /// Blends SourceImage onto the image inside DestinationRectangle, weighted by the mask's gray
    /// level (255 = source, 0 = destination); SourcePoint is where the source (and mask) are read.
    /// </summary>
    public class FeatherAlphaBlendCommand : RasterCommand
    {
        public FeatherAlphaBlendCommand(RasterImage sourceImage, LeadPoint sourcePoint, LeadRect destinationRectangle, RasterImage maskImage)
        {
            SourceImage = sourceImage;
            SourcePoint = sourcePoint;
            DestinationRectangle = destinationRectangle;
            MaskImage = maskImage;
        }

        public RasterImage SourceImage { get; set; }
        public LeadPoint SourcePoint { get; set; }
        public LeadRect DestinationRectangle { get; set; }
        public RasterImage MaskImage { get; set; }

        protected override void RunCommand(RasterImage image)
        {
            var dst = image.Current;
            var src = SourceImage.Current;
            var mask = MaskImage?.Current;
            var r = DestinationRectangle;
            for (int y = 0; y < r.Height; y++)
            {
                int dy = r.Y + y, sy = SourcePoint.Y + y;
                if (dy < 0 || dy >= dst.Height || sy < 0 || sy >= src.Height) continue;
                for (int x = 0; x < r.Width; x++)
                {
                    int dx = r.X + x, sx = SourcePoint.X + x;
                    if (dx < 0 || dx >= dst.Width || sx < 0 || sx >= src.Width) continue;
                    int m = mask == null ? 255 : (sy < mask.Height && sx < mask.Width ? mask.Argb[sy * mask.Width + sx] & 0xFF : 0);
                    int s = src.Argb[sy * src.Width + sx];
                    int d = dst.Argb[dy * dst.Width + dx];
                    int Blend(int shift) => ((((s >> shift) & 0xFF) * m + ((d >> shift) & 0xFF) * (255 - m)) / 255) << shift;
                    dst.Argb[dy * dst.Width + dx] = (d & unchecked((int)0xFF000000)) | Blend(16) | Blend(8) | Blend(0);
                }
            }
        }
    }
}
