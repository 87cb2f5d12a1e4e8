// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): a raster image held
// as 32-bit BGRA frames; System.Drawing does the decoding, encoding and scaling.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Leadtools
{
    /// <summary>One page or animation frame: pixels as 0xAARRGGBB (bytes B, G, R, A in memory).</summary>
    internal sealed class Frame
    {
        public Frame(int width, int height, int[] argb = null)
        {
            Width = width;
            Height = height;
            Argb = argb ?? new int[width * height];
        }

        public int Width;
        public int Height;
        public int[] Argb;
        public int Delay;
        public LeadPoint Offset;
        public bool[] Region;

        public Frame Clone() => new Frame(Width, Height, (int[])Argb.Clone()) { Delay = Delay, Offset = Offset, Region = (bool[])Region?.Clone() };

        public static Frame FromBitmap(Bitmap bitmap)
        {
            var frame = new Frame(bitmap.Width, bitmap.Height);
            var data = bitmap.LockBits(new Rectangle(0, 0, bitmap.Width, bitmap.Height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < frame.Height; y++)
                {
                    Marshal.Copy(data.Scan0 + y * data.Stride, frame.Argb, y * frame.Width, frame.Width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return frame;
        }

        public Bitmap ToBitmap()
        {
            var bitmap = new Bitmap(Width, Height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, Width, Height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            try
            {
                for (int y = 0; y < Height; y++)
                {
                    Marshal.Copy(Argb, y * Width, data.Scan0 + y * data.Stride, Width);
                }
            }
            finally
            {
                bitmap.UnlockBits(data);
            }
            return bitmap;
        }
    }

    public class RasterImage : IDisposable
    {
        internal readonly List<Frame> Frames;
        int _page;
        GCHandle _pinned;

        internal RasterImage(List<Frame> frames, int bitsPerPixel, RasterByteOrder order, RasterImageFormat originalFormat)
        {
            if (frames == null || frames.Count == 0)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter);
            }
            Frames = frames;
            BitsPerPixel = bitsPerPixel;
            Order = order;
            OriginalFormat = originalFormat;
            XResolution = YResolution = 96;
            Tags = new List<RasterTagMetadata>();
            Comments = new List<RasterCommentMetadata>();
        }

        /// <summary>A copy of every page with its properties and metadata.</summary>
        public RasterImage(RasterImage source)
            : this(source.Frames.Select(f => f.Clone()).ToList(), source.BitsPerPixel, source.Order, source.OriginalFormat)
        {
            CopyPropertiesFrom(source);
            _page = source._page;
        }

        void CopyPropertiesFrom(RasterImage source)
        {
            XResolution = source.XResolution;
            YResolution = source.YResolution;
            Transparent = source.Transparent;
            TransparentColor = source.TransparentColor;
            Palette = source.Palette;
            AnimationGlobalSize = source.AnimationGlobalSize;
            Tags = new List<RasterTagMetadata>(source.Tags);
            Comments = new List<RasterCommentMetadata>(source.Comments);
        }

        internal Frame Current => Frames[_page];

        public int Width => Current.Width;
        public int Height => Current.Height;
        public int BitsPerPixel { get; internal set; }
        public RasterByteOrder Order { get; internal set; }
        public RasterImageFormat OriginalFormat { get; internal set; }
        public int XResolution { get; set; }
        public int YResolution { get; set; }
        public bool Transparent { get; set; }
        public RasterColor TransparentColor { get; set; }
        internal RasterColor[] Palette { get; set; }
        public List<RasterTagMetadata> Tags { get; private set; }
        public List<RasterCommentMetadata> Comments { get; private set; }

        public int PageCount => Frames.Count;

        /// <summary>The current page, 1-based; commands work on it.</summary>
        public int Page
        {
            get => _page + 1;
            set
            {
                if (value < 1 || value > Frames.Count)
                {
                    throw new RasterException(RasterExceptionCode.InvalidParameter, "Page " + value + " is out of range");
                }
                _page = value - 1;
            }
        }

        public void RemovePageAt(int page)
        {
            if (page < 1 || page > Frames.Count || Frames.Count == 1)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "Cannot remove page " + page);
            }
            Frames.RemoveAt(page - 1);
            if (_page >= Frames.Count)
            {
                _page = Frames.Count - 1;
            }
        }

        /// <summary>Delay of the current frame in milliseconds.</summary>
        public int AnimationDelay
        {
            get => Current.Delay;
            set => Current.Delay = value;
        }

        public LeadPoint AnimationOffset
        {
            get => Current.Offset;
            set => Current.Offset = value;
        }

        public LeadSize AnimationGlobalSize { get; set; }

        /// <summary>
        /// Address of the current page's pixels (32-bit BGRA rows, no padding), pinned until the image
        /// is disposed or the pixels are replaced.
        /// </summary>
        public IntPtr Data
        {
            get
            {
                if (!_pinned.IsAllocated || !ReferenceEquals(_pinned.Target, Current.Argb))
                {
                    Unpin();
                    _pinned = GCHandle.Alloc(Current.Argb, GCHandleType.Pinned);
                }
                return _pinned.AddrOfPinnedObject();
            }
        }

        /// <summary>Size in bytes of the current page's pixel data that <see cref="Data"/> points at.</summary>
        public long DataSize => (long)Current.Argb.Length * sizeof(int);

        /// <summary>A copy of the current page only.</summary>
        public RasterImage Clone()
        {
            var copy = new RasterImage(new List<Frame> { Current.Clone() }, BitsPerPixel, Order, OriginalFormat);
            copy.CopyPropertiesFrom(this);
            return copy;
        }

        public RasterColor[] GetPalette() => Palette == null ? null : (RasterColor[])Palette.Clone();

        /// <summary>An 8-bit grayscale image of the current page's alpha channel.</summary>
        public RasterImage CreateAlphaImage()
        {
            var src = Current;
            var mask = new Frame(src.Width, src.Height);
            for (int i = 0; i < src.Argb.Length; i++)
            {
                int a = (src.Argb[i] >> 24) & 0xFF;
                mask.Argb[i] = unchecked((int)0xFF000000) | (a << 16) | (a << 8) | a;
            }
            return new RasterImage(new List<Frame> { mask }, 8, RasterByteOrder.Gray, OriginalFormat);
        }

        /// <summary>Takes the alpha channel of the current page from a grayscale image of the same size.</summary>
        public void SetAlphaImage(RasterImage alphaImage)
        {
            var mask = alphaImage.Current;
            var dst = Current;
            if (mask.Width != dst.Width || mask.Height != dst.Height)
            {
                throw new RasterException(RasterExceptionCode.InvalidParameter, "The alpha image size does not match the image");
            }
            for (int i = 0; i < dst.Argb.Length; i++)
            {
                int a = mask.Argb[i] & 0xFF;
                dst.Argb[i] = (dst.Argb[i] & 0x00FFFFFF) | (a << 24);
            }
            if (BitsPerPixel < 32)
            {
                BitsPerPixel = 32;
            }
        }

        /// <summary>Set: the pixels of that colour form the region; SetNot: all other pixels do.</summary>
        public void AddColorToRegion(RasterColor color, RasterRegionCombineMode combineMode)
        {
            var frame = Current;
            int rgb = color.ToArgb() & 0x00FFFFFF;
            bool inside = combineMode == RasterRegionCombineMode.Set;
            frame.Region = frame.Argb.Select(p => ((p & 0x00FFFFFF) == rgb) == inside).ToArray();
        }

        /// <summary>A 1-bit mask (held as black and white pixels) of the current page's region.</summary>
        public RasterImage CreateMaskFromRegion()
        {
            var frame = Current;
            var mask = new Frame(frame.Width, frame.Height);
            for (int i = 0; i < mask.Argb.Length; i++)
            {
                mask.Argb[i] = frame.Region != null && frame.Region[i] ? -1 : unchecked((int)0xFF000000);
            }
            return new RasterImage(new List<Frame> { mask }, 1, RasterByteOrder.Gray, OriginalFormat);
        }

        internal void ReplaceCurrent(Frame frame)
        {
            var old = Current;
            frame.Delay = old.Delay;
            frame.Offset = old.Offset;
            Frames[_page] = frame;
        }

        void Unpin()
        {
            if (_pinned.IsAllocated)
            {
                _pinned.Free();
            }
        }

        public void Dispose()
        {
            Unpin();
        }
    }
}
