/*
 * Converts image bytes, streams or bitmaps into an encoded output by applying resize and crop
 * effects and then saving. A converter holds either a JPEG codec with a quality parameter, or an
 * ImageFormat for GIF, PNG, TIFF or WebP. The private ConvertImage saves through the codec when
 * one is set, and otherwise through the format. The nested ConverterHelper owns the working bitmap
 * and replaces it with a fresh DrawingContext target at each drawing step. ConvertContent wires
 * this up for HTTP media content, while ApplyFormatOnMedia only predicts the resulting dimensions.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Valnomex.Google.LibWebP;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Lib.Drawing;
using QuasaRo.Core.Telemetry;
using IMediaFormat = QuasaRo.Common.Data.IMediaFormat;
using ImageFormat = System.Drawing.Imaging.ImageFormat;
using Image = System.Drawing.Image;

// ReSharper disable InconsistentNaming

namespace QuasaRo.Core.Conversion;

public class ImageConverter {

    /// <summary>
    /// Its Guid is compared in GetBytes to send encoding to the WebP library, and in ConvertContent
    /// to supply the image/webp MIME type when codec lookup gives none.
    /// </summary>
    public static ImageFormat WebPImageFormat = new(new Guid("{4D9819F2-0CCE-46A0-84DA-64B8025B3EA9}"));
    
    /// <summary>
    /// Each public constructor sets either ImageFormat or ImageCodecInfo; the private ConvertImage
    /// tries ImageCodecInfo first and throws when both are null.
    /// </summary>
    protected ImageFormat ImageFormat;
    protected ImageCodecInfo ImageCodecInfo;
    protected EncoderParameters EncoderParameters;

    /// <summary>
    /// Set only by the output-type constructor, so it is 0 otherwise; it is passed to
    /// ConverterHelper, where only the WebP encoder reads it, while JPEG quality travels in
    /// EncoderParameters.
    /// </summary>
    public long Quality { get; }
    public int? Dpi { get; }

    private static readonly ILog Log = LogManager.GetLogger(typeof(ImageConverter));
    
    /// <summary>
    /// Leaves Quality at 0 and no codec, so saving goes through Bitmap.Save with this format;
    /// ConvertContent uses it with a source image's RawFormat.
    /// </summary>
    public ImageConverter(ImageFormat imageFormat) {
        this.ImageFormat = imageFormat;
    }

    public ImageConverter(MediaFormatOutputTypes outputType, long? quality = null, int? dpi = null) {
        // A null quality falls back to the configured default compression, even for formats that
        // never use it.
        Quality = quality ?? (long)CoreConfigurationSection.Instance.DefaultImageCompression;
        Dpi = dpi;

        switch (outputType) {
            case MediaFormatOutputTypes.WebSafe:
            case MediaFormatOutputTypes.Jpeg:
            case MediaFormatOutputTypes.ThumbnailImage:
            case MediaFormatOutputTypes.AutoNonAlpha:
                // JPEG-like outputs leave ImageFormat null, which is why ConvertImage recognises
                // JPEG on this path by the codec name.
                ImageCodecInfo = GetEncoder(ImageFormat.Jpeg);

                // The parameterless EncoderParameters has exactly one slot, which Param[0] fills
                // with the quality value.
                var encParams = new EncoderParameters();
                var quaParam = new EncoderParameter(Encoder.Quality, Quality);
                encParams.Param[0] = quaParam;

                EncoderParameters = encParams;
                break;

            case MediaFormatOutputTypes.Gif:
                ImageFormat = ImageFormat.Gif;
                break;
            case MediaFormatOutputTypes.Png:
                ImageFormat = ImageFormat.Png;
                break;
            case MediaFormatOutputTypes.Tiff:
                ImageFormat = ImageFormat.Tiff;
                break;

            // Both WebP variants map to the same WebP format marker and encoding path.
            case MediaFormatOutputTypes.WebP:
            case MediaFormatOutputTypes.WebPAnimated:
                ImageFormat = WebPImageFormat;
                break;
            default:
                throw new ArgumentException($"Cannot create an ImageConverter on MediaFormatOutputType {outputType}");
        }
    }

    public ImageConverter(ImageCodecInfo codec, EncoderParameters encoderParameters) {
        this.ImageCodecInfo = codec;
        this.EncoderParameters = encoderParameters;
    }

    protected ImageConverter() {
    }

    /// <summary>
    /// Returns true only when every effect is a resize, crop or compression quality, a trim on a
    /// ThumbnailFormat, or an output change to a supported type. For a ThumbnailFormat, a change to
    /// a video type is also allowed. An empty effect list returns true.
    /// </summary>
    public static bool CanConvert(TransformableFormat format) {
        if (format == null) throw new ArgumentNullException(nameof(format));

        foreach (var effect in format.Effects) {
            if (effect is not ResizeEffect and not CropEffect and not CompressionQualityEffect ) {
                // Trim is accepted only for thumbnail formats; on any other format it falls
                // through to the output-change check and then to false.
                if (format is not ThumbnailFormat || effect is not TrimEffect) {
                    if (effect is ChangeOutputFormatEffect coue) {
                        // Video targets on thumbnails are skipped because the thumbnail itself is
                        // still an image.
                        if (format is ThumbnailFormat && ContentTypeUtil.IsVideo(coue.ContentType)) {
                            continue;
                        }
                        var outputType = coue.ContentType.GetOutputType();
                        if (outputType != null) {
                            switch (outputType) {
                                case MediaFormatOutputTypes.WebSafe:
                                    continue;
                                case MediaFormatOutputTypes.Jpeg:
                                    continue;
                                case MediaFormatOutputTypes.Tiff:
                                    // TIFF and Original break out of the switch rather than
                                    // continuing, so they reach the return false below.
                                    break;
                                case MediaFormatOutputTypes.Original:
                                    break;
                                case MediaFormatOutputTypes.Png:
                                    continue;
                                case MediaFormatOutputTypes.Gif:
                                    continue;
                                case MediaFormatOutputTypes.ThumbnailImage:
                                    continue;
                                case MediaFormatOutputTypes.WebP:
                                    continue;
                                case MediaFormatOutputTypes.WebPAnimated:
                                    continue;
                            }
                        }
                    }
                    // Reached for any other effect type, for a TIFF or Original target, or for a
                    // content type whose output type is null.
                    return false;
                }
            }
        }
        return true;
    }

    public byte[] ConvertImage(TransformableFormat format, byte[] imageBytes) {
        // The helper owns the bitmap it decodes from the bytes; no area of interest is set, so
        // resizing ignores one.
        using var helper = new ConverterHelper(imageBytes);
        helper.Quality = Quality;
        return ConvertImage(format, helper);
    }

    public byte[] ConvertImage(TransformableFormat format, Stream stream, AreaOfInterest? areaOfInterest) {
        // Only decoding is timed here. Speed is size divided by elapsed, scaled by 1000/1024; for
        // example, 2048 bytes over 1000 units gives 2. It stays 0 when elapsed is 0, which avoids
        // dividing by zero.
        var start = Track.Elapsed ?? 0;
        var size = stream.Length;
        using var helper = new ConverterHelper(stream);
        helper.AreaOfInterest = areaOfInterest;
        helper.Quality = Quality;
        var elapsed = (Track.Elapsed ?? 0) - start;
        var speed = 0d;
        if (elapsed > 0) speed = 1d * size / elapsed / 1024 * 1000;
        Track.AddMetric("FileSize", size);
        Track.AddMetric("LoadSpeed", speed);
        Track.AddMetric("LoadDuration", elapsed);
        return ConvertImage(format, helper);
    }

    public byte[] ConvertImage(TransformableFormat format, Bitmap bitmap, AreaOfInterest areaOfInterest) {
        // The helper does not dispose the caller's bitmap itself, but the first drawing step
        // disposes it through DrawingContext.Dispose.
        using var helper = new ConverterHelper(bitmap);
        helper.AreaOfInterest = areaOfInterest;
        helper.Quality = Quality;
        return ConvertImage(format, helper);
    }

    /// <summary>
    /// Holds the working bitmap. Each drawing step swaps Bitmap for a new target, and disposing
    /// that context disposes the previous bitmap. Dispose releases the final bitmap when the helper
    /// loaded the original or created the final bitmap itself.
    /// </summary>
    private sealed class ConverterHelper : IDisposable {

        /// <summary>
        /// True when the helper decoded the bitmap itself, or once any drawing step or GIF
        /// conversion has replaced it with a bitmap the helper created.
        /// </summary>
        private bool _disposeBitmap;

        public bool IsTransparent { get; private set; }
        public Bitmap Bitmap { get; private set; }
        public AreaOfInterest? AreaOfInterest { get; set; }
        public long Quality { get; set; }
        public Color? BackgroundColor { get; set; }
        
        /// <summary>
        /// Ensures the background colour is cleared onto exactly one new target, the first one
        /// created after a colour is set.
        /// </summary>
        private bool BackgroundPainted { get; set; }

        public ConverterHelper(byte[] imageData) {
            if (imageData == null) throw new ArgumentNullException(nameof(imageData));
            
            Bitmap = new Bitmap(new MemoryStream(imageData));
            _disposeBitmap = true;
            Init();
        }

        public ConverterHelper(Stream stream) {
            if (stream == null) throw new ArgumentNullException(nameof(stream));

            Bitmap = new Bitmap(stream);
            _disposeBitmap = true;
            Init();
        }

        public ConverterHelper(Bitmap bitmap) {
            Bitmap = bitmap ?? throw new ArgumentNullException(nameof(bitmap));
            Init();
        }

        /// <summary>
        /// Passes false, so the finalizer releases nothing; bitmaps are disposed only through
        /// Dispose.
        /// </summary>
        ~ConverterHelper() {
            Dispose(false);
        }
        private void Init() {
            // Transparency is read once from the source bitmap, before any effect changes it.
            IsTransparent = this.Bitmap.IsTransparent();
        }

        private void Dispose(bool disposing) {
            if (disposing && _disposeBitmap) {
                Bitmap?.Dispose();
            }
        }
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        public void ApplyEffect(Effect effect) {
            // Compression quality is already applied when the encoder is built, so it needs no
            // drawing step.
            if (effect is CompressionQualityEffect) return;

            if (effect is ResizeEffect resizeEffect) {
                ApplyResizeEffect(resizeEffect);
                return;
            }
            if (effect is CropEffect cropEffect) {
                ApplyCropEffect(cropEffect);
                return;
            }

            Log.Verbose($"Effect of type {effect.GetType().FullName} is not supported in the {GetType().FullName}");
        }
        
        public void ApplyCropEffect(CropEffect cropEffect) {
            // The crop is first clamped to the bitmap's bounds. The area of interest is then
            // shifted to the new coordinates, using the pre-crop size, before Bitmap is swapped.
            cropEffect = ApplySizeToCropEffect(cropEffect, Bitmap.Size);
            var rect = new Rectangle(cropEffect.X, cropEffect.Y, cropEffect.Width, cropEffect.Height);
            AreaOfInterest?.AdjustForCrop(Bitmap.Size, rect);

            using var ctx = CreateNewDrawingContext(cropEffect.Width, cropEffect.Height);
            // Copies the clamped source rectangle to the origin of the new target; disposing ctx
            // releases the old bitmap, leaving Bitmap as the cropped result.
            ctx.Graphics.DrawImage(ctx.SourceBitmap, 0, 0, rect, GraphicsUnit.Pixel);
        }

        public void ApplyResizeEffect(ResizeEffect resizeEffect) {
            // With IgnoreAreaOfInterest the crop rectangle is computed without a focus area.
            var areaOfInterest = resizeEffect.IgnoreAreaOfInterest ? null : this.AreaOfInterest;
            var cropRect = ResizeUtil.GetCropRectangle(Bitmap.Width, Bitmap.Height, resizeEffect.Width, resizeEffect.Height, resizeEffect.ResizeMode, areaOfInterest);
            // Resizing runs in two stages: crop to the region chosen by the resize mode, then
            // scale. The crop is skipped when the rectangle covers the whole bitmap.
            if (cropRect.XOffset != 0 || cropRect.YOffset != 0 || cropRect.Width != Bitmap.Width || cropRect.Height != Bitmap.Height) {
                // An empty rectangle is skipped entirely rather than producing a zero-size bitmap.
                if (!cropRect.IsEmpty) {
                    using var ctx = CreateNewDrawingContext(cropRect.Width, cropRect.Height);
                    ctx.Graphics.DrawImage(ctx.SourceBitmap, 0, 0, cropRect.ToRectangle(), GraphicsUnit.Pixel);
                }
            }

            // The target size is computed from the bitmap as it is after the optional crop, not
            // from the original.
            var imageSize = ResizeUtil.GetImageSize(Bitmap.Width, Bitmap.Height, resizeEffect.Width, resizeEffect.Height, resizeEffect.ResizeMode);
            if (imageSize.Width != Bitmap.Width || imageSize.Height != Bitmap.Height) {
                using var ctx = CreateNewDrawingContext(imageSize.Width, imageSize.Height);
                ctx.Graphics.DrawImage(ctx.SourceBitmap, 0, 0, imageSize.Width, imageSize.Height);
            }
        }

        public byte[] GetBytes(ImageFormat imageFormat) {
            using var ms = new MemoryStream();
            // The WebP path encodes through the WebP library with the helper's Quality and ignores
            // the MemoryStream.
            if (imageFormat.Guid.Equals(WebPImageFormat.Guid)) {
                using var pic = new WebPPictureObject(Bitmap);
                using var wc = WebPContent.Encode(pic, Quality);
                return wc.ToArray();
            }
            Bitmap.Save(ms, imageFormat);
            return ms.ToArray();
        }

        public byte[] GetBytes(ImageCodecInfo imageCodecInfo, EncoderParameters encoderParameters) {
            using var ms = new MemoryStream();
            Bitmap.Save(ms, imageCodecInfo, encoderParameters);
            return ms.ToArray();
        }

        private bool ShouldBackgroundBePainted {
            get {
                if (BackgroundPainted) {
                    return false;
                }
                if (!BackgroundColor.HasValue) {
                    return false;
                }

                return true; // no other valid excuse remains
            }
        }

        /// <summary>
        /// Hands ownership over. The returned context holds the old bitmap as SourceBitmap, and
        /// Bitmap now points at the new blank target. The caller draws SourceBitmap into
        /// ctx.Graphics and disposes ctx, which disposes the old bitmap. The background is cleared
        /// before that drawing, so transparent pixels composite onto it.
        /// </summary>
        public DrawingContext CreateNewDrawingContext(int? width = null, int? height = null) {
            var ctx = new DrawingContext(Bitmap, width ?? Bitmap.Width, height ?? Bitmap.Height);
            Bitmap = ctx.Bitmap;
            _disposeBitmap = true;

            if (ShouldBackgroundBePainted) {
                ctx.Graphics.Clear(BackgroundColor!.Value);
                BackgroundPainted = true;
            }
            return ctx;
        }

        public void MakeTransparentGif(Color backgroundColor) {
            // The extension returns a new bitmap, so the current one is disposed and replaced, and
            // the helper now owns the replacement.
            var clone = Bitmap.MakeTransparentGif(backgroundColor);
            Bitmap.Dispose();
            Bitmap = clone;
            _disposeBitmap = true;
        }

        /// <summary>
        /// When no effect created a drawing context, the background is still unpainted; this
        /// redraws the bitmap at its own size onto a cleared target.
        /// </summary>
        public void EnsureBackgroundIsPainted() {
            if (!ShouldBackgroundBePainted) {
                return;
            }

            using var ctx = CreateNewDrawingContext();
            ctx.Graphics.DrawImage(ctx.SourceBitmap, new Point());
        }
    }

    /// <summary>
    /// Order matters: choose a background colour, fix orientation, set DPI, apply effects, paint
    /// any remaining background, then encode.
    /// </summary>
    private byte[] ConvertImage(TransformableFormat format, ConverterHelper helper) {
        var start = Track.Elapsed ?? 0;
        // A white background is chosen only for transparent sources going to GIF or JPEG. On the
        // format path this covers ImageFormat.Gif and ImageFormat.Jpeg; on the codec path it
        // covers codec names containing "jpeg".
        if (helper.IsTransparent) {
            if (!helper.BackgroundColor.HasValue) {
                if (ImageFormat != null) {
                    if (Equals(ImageFormat, ImageFormat.Gif)) {
                        helper.BackgroundColor = Color.White;
                    } else if (Equals(ImageFormat, ImageFormat.Jpeg)) {
                        helper.BackgroundColor = Color.White;
                    }
                } else {
                    if (ImageCodecInfo != null) {
                        if (ImageCodecInfo.CodecName.ToLower().Contains("jpeg")) {
                            helper.BackgroundColor = Color.White;
                        }
                    }
                }
            }
        }
        // Orientation is fixed before GetEffects so that effect geometry is computed on the
        // displayed dimensions.
        helper.Bitmap.FixOriginalOrientation();
        if (Dpi.HasValue) {
            // DrawingContext copies this resolution to every later target, so it survives the
            // effects.
            helper.Bitmap.SetResolution(Dpi.Value, Dpi.Value);
        }
        var effects = ConversionUtil.GetEffects(format, helper.Bitmap.Size, helper.AreaOfInterest);
        if (effects != null && effects.Count > 0) {
            var effectIndex = 0;
            foreach (var effect in effects) {
                // AddProperty may return null, and then no elapsed metric is recorded for that
                // effect.
                var effectName = Track.AddProperty($"Effect[{effectIndex}]", effect.ToString()!);
                helper.ApplyEffect(effect);
                if (effectName != null) {
                    Track.AddElapsedMetric($"Apply" + effectName);
                }
                effectIndex++;
            }
        }
        // Runs after the effects, so a background is painted here only if no effect created a
        // context.
        helper.EnsureBackgroundIsPainted();
        var elapsed = (Track.Elapsed ?? 0) - start;
        Track.AddMetric("Effects applied", elapsed);
        if (ImageCodecInfo != null) {
            Track.AddProperty("SaveType", "Codec: " + ImageCodecInfo.CodecName);
            var bytes = helper.GetBytes(ImageCodecInfo, EncoderParameters);
            Track.AddElapsedMetric($"Image saved to memory");
            return bytes;
        }
        if (ImageFormat != null) {
            Track.AddProperty("SaveType", "Format: " + ImageFormat);
            // The transparent GIF was painted white, so MakeTransparentGif is given that same
            // colour to turn back into transparency.
            if (Equals(ImageFormat, ImageFormat.Gif) && helper.IsTransparent) {
                if (helper.BackgroundColor != null) {
                    helper.MakeTransparentGif(helper.BackgroundColor.Value);
                }
            }
            var bytes = helper.GetBytes(ImageFormat);
            Track.AddElapsedMetric($"Image saved to memory");
            return bytes;
        }
        throw new QuasaRoCoreException("Neither ImageFormat or ImageCodecInfo is set. Cannot ConvertImage");
    }


    /// <summary>
    /// Predicts the media's dimensions after the format is applied, plus the format's own box size
    /// and aspect ratio, and writes them onto the media. Nothing happens unless the media exposes
    /// size information and the format is a resize format.
    /// </summary>
    public static void ApplyFormatOnMedia(IMediaFormat? format, Media media) {
        var mediaSize = media as ISizeInformation;
        if (mediaSize is not { } mediaSizeInfo) return;

        var size = new Size(mediaSizeInfo.Width, mediaSizeInfo.Height);

        var resizeFormat = format as IResizeFormat;

        if (resizeFormat is not { } resizeFormatInfo) return;
        
        var aspectRatio = resizeFormatInfo.AspectRatio;
        var newSize = ResizeUtil.GetImageSize(size.Width, size.Height, resizeFormatInfo);
        var width = resizeFormatInfo.Width ?? 0;
        var height = resizeFormatInfo.Height ?? 0;
        // A missing side is filled in from the aspect ratio: ratio 1.5 with height 200 gives width
        // 300, and width 300 gives height 200.
        if (aspectRatio > 0) {
            if (width == 0 && height > 0) {
                width = (int) (aspectRatio * height);
            }
            if (height == 0 && width > 0) {
                height = (int) (width / aspectRatio);
            }
        }
        var formatSize = new Size(width, height);

        // Adjust for effects
        if (format is TransformableFormat { Effects.Count: > 0 } tformat) {
            // Each effect is applied in order to both the predicted image size and the format box.
            foreach (var effect in tformat.Effects) {
                newSize = AdjustSizeForEffect(newSize, effect);
                formatSize = AdjustSizeForEffect(formatSize, effect);
            }
        }

        mediaSizeInfo.Width = newSize.Width;
        mediaSizeInfo.Height = newSize.Height;
        mediaSizeInfo.FormatWidth = formatSize.Width;
        mediaSizeInfo.FormatHeight = formatSize.Height;
        // When both sides are known the ratio is recomputed from them, for example 300x200 gives
        // 1.5; otherwise the format's ratio is kept.
        if (formatSize.Width > 0 && formatSize.Height > 0) {
            aspectRatio = 1d * formatSize.Width / formatSize.Height;
        }
        mediaSizeInfo.FormatAspectRatio = aspectRatio;
    }

    internal static Size AdjustSizeForEffect(Size size, Effect effect) {
        if (effect is ResizeEffect resizeEffect) {
            var requestedSize = ResizeUtil.GetImageSize(size.Width, size.Height, resizeEffect.Width, resizeEffect.Height, resizeEffect.ResizeMode);
            // An empty requested size leaves the incoming size unchanged.
            if (!requestedSize.IsEmpty) {
                size = new Size(requestedSize.Width, requestedSize.Height);
            }
            return size;
        }
        if (effect is CropEffect cropEffect) {
            cropEffect = ApplySizeToCropEffect(cropEffect, size);
            return new Size(cropEffect.Width, cropEffect.Height);
        }
        return size;
    }

    /// <summary>
    /// Clamps a crop to the image. For a 100x80 image, crop (-10, 20, 50, 100) becomes x 0, width
    /// 40, y 20, height 60. A crop with no overlap becomes (0, 0, 0, 0).
    /// </summary>
    private static CropEffect ApplySizeToCropEffect(CropEffect crop, Size size) {
        int width = 0;
        int height = 0;
        int x = 0;
        int y = 0;
        if (crop.X < size.Width && crop.X + crop.Width > 0 && crop.Y < size.Height && crop.Y + crop.Height > 0) {
            width = crop.Width;
            if (crop.X < 0) {
                width += crop.X;
                x = 0;
            } else {
                x = crop.X;
            }
            if (crop.Width + crop.X > size.Width) {
                width -= crop.Width + crop.X - size.Width;
            }

            height = crop.Height;
            if (crop.Y < 0) {
                height += crop.Y;
                y = 0;
            } else {
                y = crop.Y;
            }
            if (crop.Height + crop.Y > size.Height) {
                height -= crop.Height + crop.Y - size.Height;
            }
        }
        return new CropEffect(x, y, width, height);

    }
    /// <summary>
    /// Returns the first codec from ImageCodecInfo.GetImageDecoders whose FormatID matches the
    /// format's Guid, or null.
    /// </summary>
    protected static ImageCodecInfo? GetEncoder(ImageFormat imageFormat) {
        return ImageCodecInfo.GetImageDecoders().FirstOrDefault(codec => codec.FormatID == imageFormat.Guid);
    }

    /// <summary>
    /// Builds a converter for the format's output type, converts the content's stream and returns
    /// new buffered content. The result gets the matching content type, and a name with the
    /// extension changed to fit it.
    /// </summary>
    public static BinaryHttpMediaContent? ConvertContent(BinaryHttpMediaContent content, TransformableFormat format, AreaOfInterest? areaOfInterest, bool useContentFormat = false) {
        long? quality = null;
        int? dpi = null;

        var outputType = format.CalculateOutputType();
        if ((int) outputType == 9999) {
            throw format.CreateNotSupportedOutputTypeException();
        }

        // Quality and DPI are gathered only for JPEG and WebSafe. For quality, the configured
        // default is overridden by the format's CompressionQuality, which in turn is overridden by
        // a CompressionQualityEffect.
        if (outputType == MediaFormatOutputTypes.Jpeg || outputType == MediaFormatOutputTypes.WebSafe) {
            quality = (long)CoreConfigurationSection.Instance.DefaultImageCompression;
            if (format is QuasaRo.Common.Data.ImageFormat imgFormat) {
                if (imgFormat.CompressionQuality.HasValue) {
                    quality = imgFormat.CompressionQuality == null ? null : (int?) imgFormat.CompressionQuality.Value;
                }
                if (imgFormat.Dpi.HasValue) {
                    dpi = imgFormat.Dpi;
                }
            }
            {
                var compression = format.GetEffect<CompressionQualityEffect>();
                if (compression != null) {
                    quality = compression.Value;
                }
            }

        }
        var converter = new ImageConverter(outputType, quality, dpi);
        // Replaces the converter with one built from the source's own RawFormat, which drops the
        // quality and DPI gathered above.
        if (useContentFormat) {
            using var stream = content.ContentSource.GetStream();
            using var image = Image.FromStream(stream);
            converter = new ImageConverter(image.RawFormat);
            Track.AddElapsedMetric("ConverterFromContentFormat");
        }

        Track.AddProperty("Quality", $"{converter.Quality}");
        Track.AddProperty("Dpi", $"{converter.Dpi}");
        Track.AddProperty("MediaFormatOutputType", outputType.ToString());

        // Throws when neither a codec nor a format is set; otherwise the MIME type comes from the
        // codec looked up for the format.
        var codecInfo = converter.ImageCodecInfo ?? (converter.ImageFormat != null ? GetEncoder(converter.ImageFormat) : throw new QuasaRoCoreException("Cannot calculate extension since no output format is selected"));
        string? contentType = codecInfo?.MimeType;
        if (contentType == null) {
            // If codec lookup gives no MIME type, only the WebP format gets one here.
            if (converter.ImageFormat.Guid.Equals(WebPImageFormat.Guid)) {
                contentType = "image/webp";
            }
        }

        Track.AddProperty("OutputContentType", contentType);
                
        // The subtype becomes the extension, with .jpeg shortened to .jpg and .tiff to .tif; for
        // example, image/jpeg gives ".jpg".
        var extension = "." + ContentTypeUtil.GetSubType(contentType).ToLower();
        if (extension == ".jpeg") extension = ".jpg";
        if (extension == ".tiff") extension = ".tif";

        // A fresh stream is opened for conversion; the one read for RawFormat has already been
        // disposed.
        using var contentSourceStream = content.ContentSource.GetStream();
        var contentSourceStreamTypeName = contentSourceStream.GetType().FullName;
        Track.AddProperty("contentSourceStream", contentSourceStreamTypeName);

        Track.AddElapsedMetric($"Stream retrieved");
        var bytes = converter.ConvertImage(format, contentSourceStream, areaOfInterest);
        Track.AddElapsedMetric($"ImageSaved");

        // The converted bytes are buffered in memory, and the original name keeps its base while
        // the extension changes.
        var result = new BinaryHttpMediaContent {
            ContentSource = new BufferedMediaContentSource(bytes),
            Name = Path.ChangeExtension(content.Name, extension),
            ContentType = contentType
        };
        return result;
    }
}
