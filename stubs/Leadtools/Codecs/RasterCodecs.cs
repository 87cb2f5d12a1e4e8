// Stand-in for the commercial LEADTOOLS imaging SDK (not served by any registry): loads and saves
// JPEG, PNG, GIF, BMP and TIFF through System.Drawing (libgdiplus under Mono).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace Leadtools.Codecs
{
    public class CodecsLoadOptions
    {
        public bool AllPages { get; set; }
        public bool Comments { get; set; }
        public bool Tags { get; set; }
        public bool IgnoreEmbeddedIccProfile { get; set; }
        public bool InitAlpha { get; set; }
    }

    public class CodecsSaveOptions
    {
        public bool Comments { get; set; }
        public bool Tags { get; set; }
        public bool InitAlpha { get; set; }
    }

    public class CodecsMultithreadedLoadOptions
    {
        public bool Multithreaded { get; set; }
    }

    /// <summary>QualityFactor: JPEG 2 (best) to 255 (smallest); PNG 0 (no compression) to 9.</summary>
    public class CodecsQualitySaveOptions
    {
        public int QualityFactor { get; set; }
    }

    public class CodecsJpegOptions
    {
        public CodecsMultithreadedLoadOptions Load { get; } = new CodecsMultithreadedLoadOptions();
        public CodecsQualitySaveOptions Save { get; } = new CodecsQualitySaveOptions { QualityFactor = 2 };
    }

    public class CodecsPngOptions
    {
        public CodecsQualitySaveOptions Save { get; } = new CodecsQualitySaveOptions();
    }

    public class CodecsHeicOptions
    {
        public CodecsMultithreadedLoadOptions Load { get; } = new CodecsMultithreadedLoadOptions();
    }

    public class CodecsOptions
    {
        public CodecsLoadOptions Load { get; } = new CodecsLoadOptions();
        public CodecsSaveOptions Save { get; } = new CodecsSaveOptions();
        public CodecsJpegOptions Jpeg { get; } = new CodecsJpegOptions();
        public CodecsPngOptions Png { get; } = new CodecsPngOptions();
        public CodecsHeicOptions Heic { get; } = new CodecsHeicOptions();
    }

    public class CodecsImageInfo : IDisposable
    {
        RasterColor[] _palette;

        internal CodecsImageInfo(RasterImageFormat format, int width, int height, int bitsPerPixel, bool hasAlpha, RasterByteOrder order, RasterColor[] palette, int totalPages)
        {
            Format = format;
            Width = width;
            Height = height;
            BitsPerPixel = bitsPerPixel;
            HasAlpha = hasAlpha;
            Order = order;
            _palette = palette;
            TotalPages = totalPages;
        }

        public RasterImageFormat Format { get; }
        public int Width { get; }
        public int Height { get; }
        public int BitsPerPixel { get; }
        public bool HasAlpha { get; }
        public RasterByteOrder Order { get; }
        public int TotalPages { get; }

        public RasterColor[] GetPalette() => _palette == null ? null : (RasterColor[])_palette.Clone();

        public void Dispose()
        {
        }
    }

    public class RasterCodecs : IDisposable
    {
        public CodecsOptions Options { get; } = new CodecsOptions();

        public bool ThrowExceptionsOnInvalidImages { get; set; }

        /// <summary>Formats whose XMP this stand-in can read and write.</summary>
        public static bool MetadataItemsSupported(RasterImageFormat format) =>
            ImageFile.IsJpeg(format) || format == RasterImageFormat.Png;

        /// <summary>Reads the image from the stream's current position to its end.</summary>
        public CodecsImageInfo GetInformation(Stream stream, bool totalPages)
        {
            var data = ReadToEnd(stream);
            var format = DetectOrThrow(data);
            using (var bitmap = Decode(data))
            {
                int pages = totalPages ? CountFrames(bitmap, format) : 1;
                return new CodecsImageInfo(format, bitmap.Width, bitmap.Height, BitsPerPixelOf(bitmap), Image.IsAlphaPixelFormat(bitmap.PixelFormat) && HasAlphaPixels(bitmap),
                    OrderOf(bitmap), PaletteOf(bitmap), pages);
            }
        }

        /// <summary>Reads the image from the stream's current position to its end.</summary>
        public RasterImage Load(Stream stream)
        {
            var data = ReadToEnd(stream);
            var format = DetectOrThrow(data);
            using (var bitmap = Decode(data))
            {
                var frames = new List<Frame>();
                int count = Options.Load.AllPages ? CountFrames(bitmap, format) : 1;
                var dimension = format == RasterImageFormat.Gif ? FrameDimension.Time : FrameDimension.Page;
                var delays = format == RasterImageFormat.Gif ? FrameDelays(bitmap) : null;
                for (int i = 0; i < count; i++)
                {
                    if (count > 1)
                    {
                        bitmap.SelectActiveFrame(dimension, i);
                    }
                    var frame = Frame.FromBitmap(bitmap);
                    if (delays != null && i < delays.Length)
                    {
                        frame.Delay = delays[i];
                    }
                    frames.Add(frame);
                }
                if (count > 1)
                {
                    bitmap.SelectActiveFrame(dimension, 0);
                }

                var image = new RasterImage(frames, BitsPerPixelOf(bitmap), OrderOf(bitmap), format)
                {
                    XResolution = (int)Math.Round(bitmap.HorizontalResolution),
                    YResolution = (int)Math.Round(bitmap.VerticalResolution),
                    Palette = PaletteOf(bitmap),
                    AnimationGlobalSize = new LeadSize(bitmap.Width, bitmap.Height)
                };
                if (image.Palette != null)
                {
                    int transparent = Array.FindIndex(bitmap.Palette.Entries, c => c.A == 0);
                    if (transparent >= 0)
                    {
                        image.Transparent = true;
                        image.TransparentColor = image.Palette[transparent];
                    }
                }
                if (Options.Load.Tags)
                {
                    image.Tags.AddRange(ReadTags(data));
                }
                if (Options.Load.Comments)
                {
                    image.Comments.AddRange(ReadComments(data));
                }
                return image;
            }
        }

        /// <summary>
        /// Saves the current page (GIF and TIFF: every page is flattened to the current one, as
        /// libgdiplus writes no multi-frame files) at the given depth. JPEG 8 bpp is saved as gray
        /// 24-bit; 1 to 8 bpp PNG/GIF/BMP are saved palettised.
        /// </summary>
        public void Save(RasterImage image, Stream stream, RasterImageFormat format, int bitsPerPixel)
        {
            var encoder = EncoderFor(format);
            var frame = image.Current;
            if (bitsPerPixel <= 8 && encoder != ImageFormat.Jpeg || encoder == ImageFormat.Gif)
            {
                using (var bitmap = Quantizer.ToIndexed(frame, image.Palette))
                {
                    SaveBitmap(bitmap, image, stream, encoder);
                }
                return;
            }
            using (var full = frame.ToBitmap())
            {
                bool keepAlpha = bitsPerPixel > 24 && (encoder == ImageFormat.Png || encoder == ImageFormat.Tiff);
                if (keepAlpha)
                {
                    SaveBitmap(full, image, stream, encoder);
                    return;
                }
                using (var rgb = new Bitmap(frame.Width, frame.Height, PixelFormat.Format24bppRgb))
                {
                    using (var g = Graphics.FromImage(rgb))
                    {
                        // Pixels without alpha keep their colour: the alpha is dropped, not blended.
                        g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
                        using (var opaque = OpaqueCopy(frame).ToBitmap())
                        {
                            g.DrawImageUnscaled(opaque, 0, 0);
                        }
                    }
                    SaveBitmap(rgb, image, stream, encoder);
                }
            }
        }

        static Frame OpaqueCopy(Frame frame)
        {
            var copy = frame.Clone();
            for (int i = 0; i < copy.Argb.Length; i++)
            {
                copy.Argb[i] |= unchecked((int)0xFF000000);
            }
            return copy;
        }

        void SaveBitmap(Bitmap bitmap, RasterImage image, Stream stream, ImageFormat encoder)
        {
            // a JPEG whose JFIF density has no units loads with resolution 0, which GDI+ refuses: the encoder's own is kept
            if (image.XResolution > 0 && image.YResolution > 0)
            {
                bitmap.SetResolution(image.XResolution, image.YResolution);
            }
            if (Options.Save.Tags && (encoder == ImageFormat.Jpeg || encoder == ImageFormat.Tiff))
            {
                foreach (var tag in image.Tags)
                {
                    bitmap.SetPropertyItem(ToPropertyItem(tag));
                }
            }
            if (encoder == ImageFormat.Jpeg)
            {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                using (var parameters = new EncoderParameters(1))
                {
                    parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, JpegQuality(Options.Jpeg.Save.QualityFactor));
                    bitmap.Save(stream, codec, parameters);
                }
                return;
            }
            bitmap.Save(stream, encoder);
        }

        /// <summary>Quality factor 2..255 (smaller is better) onto the 0..100 scale of System.Drawing.</summary>
        static long JpegQuality(int qualityFactor)
        {
            var quality = (long)Math.Round((255 - qualityFactor) / 2.55);
            return Math.Max(1, Math.Min(100, quality));
        }

        static ImageFormat EncoderFor(RasterImageFormat format)
        {
            var name = format.ToString();
            if (name.StartsWith("Tif")) return ImageFormat.Tiff;
            if (name.Contains("Jpeg") || format == RasterImageFormat.Cmp) return ImageFormat.Jpeg;
            switch (format)
            {
                case RasterImageFormat.Png: return ImageFormat.Png;
                case RasterImageFormat.Gif: return ImageFormat.Gif;
                case RasterImageFormat.Bmp: return ImageFormat.Bmp;
            }
            throw new RasterException(RasterExceptionCode.FeatureNotSupported, "Saving " + format + " is not supported by this stand-in");
        }

        /// <summary>Copies the XMP packet of an image file into a file of its own.</summary>
        public void ExtractXMPMetadata(string imageFileName, string xmpFileName)
        {
            File.WriteAllBytes(xmpFileName, ReadXmpOrThrow(File.ReadAllBytes(imageFileName)));
        }

        /// <summary>Reads the image from the stream's current position and writes its XMP packet.</summary>
        public void ExtractXMPMetadata(Stream imageStream, Stream xmpStream)
        {
            var xmp = ReadXmpOrThrow(ReadToEnd(imageStream));
            xmpStream.Write(xmp, 0, xmp.Length);
        }

        /// <summary>Writes the XMP packet from a file into an image file, replacing its XMP.</summary>
        public void SaveXMPMetadata(string xmpFileName, string imageFileName)
        {
            var xmp = File.ReadAllBytes(xmpFileName);
            File.WriteAllBytes(imageFileName, ImageFile.WriteXmp(File.ReadAllBytes(imageFileName), xmp));
        }

        static byte[] ReadXmpOrThrow(byte[] data)
        {
            return ImageFile.ReadXmp(data) ?? throw new RasterException(RasterExceptionCode.Failure);
        }

        public void Dispose()
        {
        }

        // ---- helpers ----

        internal static byte[] ReadToEnd(Stream stream)
        {
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                return buffer.ToArray();
            }
        }

        static RasterImageFormat DetectOrThrow(byte[] data)
        {
            var format = ImageFile.Detect(data);
            if (format == RasterImageFormat.Unknown)
            {
                throw new RasterException(RasterExceptionCode.FileFormat);
            }
            return format;
        }

        static Bitmap Decode(byte[] data)
        {
            try
            {
                // The bitmap keeps reading from its stream, so the stream stays open with it.
                return new Bitmap(new MemoryStream(data));
            }
            catch (ArgumentException e)
            {
                throw new RasterException(RasterExceptionCode.FileFormat, "Invalid file format", e);
            }
        }

        static int CountFrames(Bitmap bitmap, RasterImageFormat format)
        {
            try
            {
                return bitmap.GetFrameCount(format == RasterImageFormat.Gif ? FrameDimension.Time : FrameDimension.Page);
            }
            catch (Exception)
            {
                return 1;
            }
        }

        /// <summary>GIF frame delays (property 0x5100, hundredths of a second) in milliseconds.</summary>
        static int[] FrameDelays(Bitmap bitmap)
        {
            var item = bitmap.PropertyIdList.Contains(0x5100) ? bitmap.GetPropertyItem(0x5100) : null;
            if (item?.Value == null)
            {
                return null;
            }
            return Enumerable.Range(0, item.Value.Length / 4).Select(i => BitConverter.ToInt32(item.Value, i * 4) * 10).ToArray();
        }

        static int BitsPerPixelOf(Bitmap bitmap)
        {
            if ((bitmap.Flags & (int)ImageFlags.ColorSpaceGray) != 0)
            {
                return 8;
            }
            var bits = Image.GetPixelFormatSize(bitmap.PixelFormat);
            return bits == 0 ? 24 : bits;
        }

        static RasterByteOrder OrderOf(Bitmap bitmap) =>
            (bitmap.Flags & (int)ImageFlags.ColorSpaceGray) != 0 ? RasterByteOrder.Gray : RasterByteOrder.Bgr;

        static RasterColor[] PaletteOf(Bitmap bitmap)
        {
            if ((bitmap.PixelFormat & PixelFormat.Indexed) == 0)
            {
                return null;
            }
            return bitmap.Palette.Entries.Select(c => new RasterColor(c.R, c.G, c.B)).ToArray();
        }

        static bool HasAlphaPixels(Bitmap bitmap) => Frame.FromBitmap(bitmap).Argb.Any(p => (p >> 24 & 0xFF) != 0xFF);

                /// <summary>The TIFF and EXIF tags (GPS fields are read as comments; IFD pointers are not tags).</summary>
        static IEnumerable<RasterTagMetadata> ReadTags(byte[] data)
        {
            return ImageFile.ReadExif(data).Where(e => !e.Gps).Select(e => new RasterTagMetadata(e.Id, (RasterTagMetadataDataType)e.Type, e.Value));
        }

        static IEnumerable<RasterCommentMetadata> ReadComments(byte[] data)
        {
            foreach (var item in ImageFile.ReadExif(data))
            {
                // GPS ids restart at 0; the table holds them below 0x20, where no TIFF/EXIF field lies.
                if ((item.Gps != item.Id < 0x20) || !CommentMap.ExifTags.TryGetValue(item.Id, out var type))
                {
                    continue;
                }
                RasterCommentMetadataDataType dataType;
                switch (item.Type)
                {
                    case 2: dataType = RasterCommentMetadataDataType.Ascii; break;
                    case 1:
                    case 7: dataType = RasterCommentMetadataDataType.Byte; break;
                    case 3: dataType = RasterCommentMetadataDataType.Short; break;
                    case 5: dataType = RasterCommentMetadataDataType.UnsignedRational; break;
                    case 10: dataType = RasterCommentMetadataDataType.SignedRational; break;
                    default: continue;
                }
                yield return new RasterCommentMetadata(type, dataType, item.Value);
            }
            foreach (var dataset in ImageFile.ReadIptc(data))
            {
                if (CommentMap.IptcDatasets.TryGetValue(dataset.Key, out var type))
                {
                    yield return new RasterCommentMetadata(type, RasterCommentMetadataDataType.Ascii, dataset.Value);
                }
            }
        }

        static PropertyItem ToPropertyItem(RasterTagMetadata tag)
        {
            var item = (PropertyItem)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(PropertyItem));
            item.Id = tag.Id;
            item.Type = (short)tag.DataType;
            item.Value = tag.GetData();
            item.Len = item.Value.Length;
            return item;
        }
    }
}
