/*
 * Converts a stored image into a requested image format with LEADTOOLS, applying crop, resize and
 * unsharp-mask effects and, when asked, embedding exported XMP metadata. CanConvert screens the
 * target format, the source content type, the effects and the output type. Convert then loads the
 * source stream through RasterCodecs, flattens alpha onto white for JPEG targets, converts a
 * non-sRGB source profile to sRGB, runs the effects on each page and encodes the result into
 * memory. When metadata export is requested, the source's XMP is extracted through temp files and
 * merged with the export data; the source's property items are copied onto the output through
 * System.Drawing before the XMP is embedded again. WebP targets are saved as PNG first and handed
 * to WebPConverter, while CreateEffect and ApplyImageConversion turn the format's effects into
 * LEADTOOLS operations and apply them in order.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Data.Effects;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Lib.Drawing;
using QuasaRo.Core.Lib.IO;
using QuasaRo.Core.Lib.Xml;
using QuasaRo.Core.Conversion.Effects;
using QuasaRo.Core.Telemetry;
using QuasaRo.Core.Util;
using Leadtools;
using Leadtools.Codecs;
using Leadtools.ColorConversion;
using Leadtools.ImageProcessing;
using Leadtools.ImageProcessing.Color;
using Leadtools.ImageProcessing.Effects;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using ContentTypeUtil = QuasaRo.Common.Lib.Web.ContentTypeUtil;
using Image = System.Drawing.Image;
using DbMediaContentReference = QuasaRo.Core.Common.DbEntities.DbMediaContentReference;
using ImageFormat = QuasaRo.Common.Data.ImageFormat;
using MediaContent = QuasaRo.Core.Common.Data.MediaContent;
using MediaContentBase = QuasaRo.Core.Common.Data.MediaContentBase;
using MediaContentRequestParameters = QuasaRo.Core.Common.Data.MediaContentRequestParameters;
using StreamExtensions = QuasaRo.Common.Lib.IO.StreamExtensions;

namespace QuasaRo.Core.Conversion {
    /// <summary>
    /// Per-conversion state lives in the locals of Convert. The instance state declared here is
    /// only the replacement table and two settable properties.
    /// </summary>
    public class LeadtoolsConverter : MediaConverterBase {
        private static readonly ILog Log = LogManager.GetLogger(typeof(LeadtoolsConverter));

        /// <summary>
        /// Source formats that are saved as TIFF instead when Bmp output is requested;
        /// CalculateSaveParameters logs a warning when it switches. Every entry maps to Tiff, and
        /// the table is only consulted on the Bmp path for sources that are not EPS.
        /// </summary>
        private readonly Dictionary<RasterImageFormat, MediaFormatOutputTypes> _replacementTypes = new Dictionary<RasterImageFormat, MediaFormatOutputTypes> {
            {(RasterImageFormat)189, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)359, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)365, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)362, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)360, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)363, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)361, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)364, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)366, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)380, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)263, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)264, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)265, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)252, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)340, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)300, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)63, MediaFormatOutputTypes.Tiff},
            {(RasterImageFormat)64, MediaFormatOutputTypes.Tiff}
        };

        /// <summary>
        /// Reads the default compression quality from configuration and registers the LEADTOOLS
        /// license on every construction; PreserverIptc starts out true.
        /// </summary>
        public LeadtoolsConverter() {
            PreserverIptc = true;
            DefaultImageCompressionQuality = CoreConfigurationSection.Instance.DefaultImageCompression;
            LeadtoolsLicenseUtil.RegisterLicense();
        }

        /// <summary>
        /// Returns true only when every check passes: the target implements IResizeFormat,
        /// LEADTOOLS can read the source, every effect of a TransformableFormat is supported, and
        /// the computed output type is in the supported list. A target that is not transformable,
        /// or one with no effects, skips the effect check.
        /// </summary>
        public override bool CanConvert(DbMediaContentReference sourceReference,
                MediaFormatBase targetFormat) {
            if (!(targetFormat is IResizeFormat)) {
                return false;
            }
            if (!CanReadContent(sourceReference)) {
                return false;
            }
            var transformableFormat = targetFormat as TransformableFormat;
            if (transformableFormat?.Effects != null &&
                    transformableFormat.Effects.Count > 0) {
                // All stops at the first unsupported effect. A null entry makes IsEffectSupported
                // throw ArgumentNullException instead of returning false.
                if (!transformableFormat.Effects.All(IsEffectSupported)) {
                    return false;
                }
            }

            if (!IsOutputTypeSupported(targetFormat.CalculateOutputType())) {
                return false;
            }

            return true;
        }

        private bool CanReadContent(DbMediaContentReference sourceReference) {
            return LeadtoolsUtil.IsSupportedContentType(sourceReference.ContentType, sourceReference.Name);
        }

        /// <summary>
        /// Matches the types CreateEffect handles. Crop, resize and unsharp mask become LEADTOOLS
        /// effects; compression quality, output format change and metadata export are accepted here
        /// but skipped by CreateEffect, and Convert reads the compression quality directly.
        /// </summary>
        private bool IsEffectSupported(Effect effect) {
            if (effect == null) {
                throw new ArgumentNullException("effect");
            }

            if (effect is CropEffect) {
                return true;
            }

            if (effect is ResizeEffect) {
                return true;
            }

            if (effect is UnsharpMaskEffect) {
                return true;
            }

            if (effect is CompressionQualityEffect) {
                return true;
            }

            // An output format change counts only when its content type maps to an output type;
            // otherwise it falls through to false.
            if (effect is ChangeOutputFormatEffect coe) {
                if (coe.ContentType.GetOutputType() != null) {
                    return true;
                }
            }

            if (effect is ExportMetadataEffect) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// WebP and WebPAnimated are accepted because Convert saves them as PNG first and passes
        /// that result to WebPConverter.
        /// </summary>
        private static bool IsOutputTypeSupported(MediaFormatOutputTypes type) {
            if (type == MediaFormatOutputTypes.Original || type == MediaFormatOutputTypes.Jpeg ||
                    type == MediaFormatOutputTypes.Tiff || type == MediaFormatOutputTypes.Png ||
                    type == MediaFormatOutputTypes.Gif || type == MediaFormatOutputTypes.WebP ||
                    type == MediaFormatOutputTypes.WebPAnimated ||
                    type == MediaFormatOutputTypes.WebSafe ||
                    type == MediaFormatOutputTypes.Bmp || type == MediaFormatOutputTypes.UserDefined) {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns null instead of throwing when the target is not an IResizeFormat, the content
        /// service gives no binary content, LEADTOOLS cannot read the image, or saving fails. A
        /// null source reference throws, and a failed or illegal frame removal in an animation
        /// throws QuasaRoConversionException.
        /// </summary>
        public override MediaContent Convert(DbMediaContentReference sourceReference,
                MediaFormatBase targetFormat, AreaOfInterest areaOfInterest, ExportMetadataInfo exportMetadataInfo) {
            if (sourceReference == null) {
                throw new ArgumentNullException("sourceReference");
            }

            // A missing export request is treated as ExportType None, so the later checks can read
            // ExportType without null tests.
            if (exportMetadataInfo == null) {
                exportMetadataInfo = new ExportMetadataInfo() {
                    ExportType = ExportMetadataTypes.None,
                };
            }

            // The metric scope covers the whole conversion, and each AddElapsedMetric call marks
            // the end of one stage.
            using (var metrics = Track.StartMeasureEvent("Convert", null, null)) {
                metrics.Properties.Add("mediaName", sourceReference.Name);

                var resizeFormat = targetFormat as IResizeFormat;
                if (resizeFormat == null) {
                    return null;
                }

                // Quality is chosen in this order: the configured default, then
                // ImageFormat.CompressionQuality if it has a value, then a
                // CompressionQualityEffect, which wins last. For example, default 80, format 70
                // and effect 90 give 90; without the effect the result is 70.
                var compressionQuality = DefaultImageCompressionQuality;
                var targetFormatOutputType = targetFormat.CalculateOutputType();
                Int32? dpi = null;

                var imageFormat = resizeFormat as ImageFormat;
                if (imageFormat != null) {
                    if (imageFormat.CompressionQuality.HasValue) {
                        compressionQuality = imageFormat.CompressionQuality.Value;
                    }
                    // Dpi may be null; only a value set here later overrides the image's
                    // resolution.
                    dpi = imageFormat.Dpi;
                }

                var compressionQualityEffect = targetFormat.GetEffect<CompressionQualityEffect>();
                if (compressionQualityEffect != null) {
                    compressionQuality = compressionQualityEffect.Value;
                }
                var service = ServiceFactory.GetService<IMediaContentService>();
                BinaryHttpMediaContent outputContent;
                // The source content is disposed at the end of this block. outputContent is built
                // from a byte array taken with ToArray, so it outlives the block.
                using (var sourceContent = service.GetMediaContent(sourceReference, MediaContentRequestParameters.LocalStream) as BinaryHttpMediaContent) {
                    if (sourceContent == null) {
                        Log.Debug("Content is null, perhaps content is not readable");
                        return null;
                    }

                    metrics.AddElapsedMetric("Content loaded");

                    Stream contentSource = null;
                    RasterImage image = null;
                    ImageInfo srcInfo = null;
                    XmpDocument xmpDoc=null;
                    try {
                        contentSource = sourceContent.ContentSource.GetStream();
                        // Every source ends up as a NetReadStream, which may be wrapped again just
                        // below.
                        if (!(contentSource is NetReadStream)) {
                            contentSource = new NetReadStream(contentSource);
                        }

                        var contentSourceType = contentSource.GetType().FullName;
                        if (!StreamUtil.IsStreamEfficientForRandomAccess(contentSource)) {
                            // Fix for performance issue with Stream that are not random access
                            contentSource = new PartialBufferedStream(contentSource, 0, 32 * 1024);
                            // The metric property records both the raw stream type and the
                            // wrapping type, in the form "A optimized to B".
                            contentSourceType = contentSourceType + " optimized to " + contentSource.GetType().FullName;
                        }

                        metrics.Properties.Add("contentSourceStream", contentSourceType);
                        metrics.AddElapsedMetric("Stream retrieved");
                        using (var codecs = new RasterCodecs()) {
                            metrics.AddElapsedMetric("Raster codecs created");
                            // Tags and comments are loaded and saved only when metadata export is
                            // requested.
                            if (exportMetadataInfo.ExportType!=ExportMetadataTypes.None) {
                                codecs.Options.Load.Tags=true;
                                codecs.Options.Save.Tags=true;
                                codecs.Options.Load.Comments=true;
                                codecs.Options.Save.Comments=true;
                            }
                            // Invalid images raise RasterException, which the load block below
                            // catches and turns into a null result.
                            codecs.ThrowExceptionsOnInvalidImages = true;
                            codecs.Options.Png.Save.QualityFactor = LeadtoolsUtil.GetPngQuality(compressionQuality);
                            codecs.Options.Jpeg.Save.QualityFactor = LeadtoolsUtil.GetJpegQuality(compressionQuality);
                            // AllPages loads every frame of a multi-page or animated source, which
                            // the page loop below relies on. The embedded ICC profile is ignored
                            // at load because ConvertColorProfile reads it from the raw stream and
                            // converts it itself.
                            codecs.Options.Load.AllPages = true;
                            codecs.Options.Load.InitAlpha = true;
                            codecs.Options.Save.InitAlpha = true;
                            codecs.Options.Load.IgnoreEmbeddedIccProfile = true;

                            IList<IConversionEffect> effects = null;
                            CodecsImageInfo imageInfo;
                            try {
                                // The header info and the loaded image together make up ImageInfo,
                                // which later supplies the source size, alpha flag, bit depth and
                                // original format.
                                imageInfo = codecs.GetInformation(contentSource, true);
                                metrics.AddElapsedMetric("Information retrieved");
                                image = codecs.TryLoadWithMetadata(contentSource, true, false);

                                srcInfo = new ImageInfo(image, imageInfo);
                            } catch (RasterException ex) {
                                // Load errors are tracked and logged, then reported as null so
                                // callers treat the source as unsupported.
                                Track.Exception("Error loading image", ex);
                                Log.Debug("Not a supported format", ex);
                                return null;
                            }

                            metrics.AddElapsedMetric("RasterImage loaded");

                            // XMP is extracted only when the loaded format supports metadata items
                            // and an export is requested; the save step below checks the same
                            // condition.
                            if (RasterCodecs.MetadataItemsSupported(image.OriginalFormat) && exportMetadataInfo.ExportType!=ExportMetadataTypes.None) {
                                // Rewound because loading has consumed the stream, and
                                // RetrieveXmpStream reads from the current position to the end.
                                contentSource.Position=0;
                                xmpDoc=CreateXmpDocument(contentSource,exportMetadataInfo);
                                if (xmpDoc==null) {
                                    // An empty document takes the export data when the source
                                    // has no XMP.
                                    xmpDoc=XmpDocument.CreateEmpty();
                                    xmpDoc.AppendXmpData(exportMetadataInfo);
                                }
                            }

                            // JPEG cannot store alpha, so a transparent source is composited onto
                            // white first. The old image is disposed only after its replacement
                            // exists.
                            if (srcInfo.CodecsImageInfo.HasAlpha && targetFormatOutputType == MediaFormatOutputTypes.Jpeg) {
                                var sourceImage = image;
                                image = SetWhiteBackgroundColor(image);
                                sourceImage.Dispose();
                            }

                            // Effects are built from the source size before anything is resized,
                            // so crop and resize values refer to the original pixels.
                            effects = GetEffects(targetFormat, srcInfo.Size, areaOfInterest);
                            Log.Debug(string.Format("Convert(: sourceReference.MediaContentReferenceId = {0},  #of effects {1}", sourceReference.MediaContentReferenceId,
                                effects?.Count ?? 0));

                            // Returns either the same image or a new one converted to sRGB; in the
                            // second case ConvertColorProfile has already disposed the input.
                            image = ConvertColorProfile(image, contentSource);
                            // Both axes get the same value, so a Dpi of 300 gives 300 by 300.
                            if (dpi.HasValue) {
                                image.YResolution = dpi.Value;
                                image.XResolution = dpi.Value;
                            }

                            // Pages are 1-based. Each frame gets a fresh copy of the area of
                            // interest, so no frame sees changes that an earlier frame's effects
                            // made to a shared instance.
                            if (image.PageCount > 1) {
                                // animation
                                for (int i = 1; i <= image.PageCount; i++) {
                                    AreaOfInterest aoi = null;
                                    if (areaOfInterest != null) {
                                        aoi = new AreaOfInterest(areaOfInterest);
                                    }
                                    image.Page = i;
                                    var delay = image.AnimationDelay;
                                    // skipUnsuccessfulEffects is false here, so the first result
                                    // that is not a success ends the effect chain for this frame
                                    // and is checked below.
                                    var effectResult = ApplyImageConversion(codecs, srcInfo, image, effects, false, aoi);
                                    // A removed frame's delay is added to the previous frame,
                                    // which keeps the total playing time: with delays 100, 50 and
                                    // 100 and frame 2 removed, frame 1 becomes 150. i is
                                    // decremented so the loop tests index i again after the
                                    // removal, against the updated PageCount.
                                    if (effectResult.Result == EffectResults.RemoveFrame) {
                                        if (i == 1) {
                                            // The first frame has no earlier frame to take its
                                            // delay, so removing it is an error.
                                            throw new QuasaRoConversionException("Cannot remove first anim frame.");
                                        }

                                        image.Page = i - 1;
                                        image.AnimationDelay += delay;
                                        image.RemovePageAt(i);
                                        i--;
                                    } else if (effectResult.Result != EffectResults.Success) {
                                        throw new QuasaRoConversionException(string.Format("ImageConversion of page {0} failed. Returned with result {1}", i,
                                            effectResult.Result));
                                    } else {
                                        // The global animation size ends up as the canvas of the
                                        // last frame that succeeded, because each success
                                        // overwrites it.
                                        image.AnimationGlobalSize = new LeadSize(effectResult.CanvasSize.Width, effectResult.CanvasSize.Height);
                                    }
                                }

                                // Resets to the first page before saving.
                                image.Page = 1;
                            } else {
                                // not an animated type
                                ApplyImageConversion(codecs, srcInfo, image, effects, true, areaOfInterest);
                            }

                            metrics.AddElapsedMetric("Effects applied");
                            // WebP is not written by this save: it is encoded as PNG here and
                            // converted after saving. For example, WebPAnimated leads to a PNG
                            // save and then to WebPConverter with WebP output.
                            var intentedOutputtype = targetFormatOutputType == MediaFormatOutputTypes.WebP || targetFormatOutputType == MediaFormatOutputTypes.WebPAnimated
                                ? MediaFormatOutputTypes.Png
                                : targetFormatOutputType;
                            var saveParameter = CalculateSaveParameters(srcInfo, intentedOutputtype);

                            using (var destStream = new MemoryStream()) {
                                try {
                                    // Any save failure returns null; the finally block below still
                                    // disposes the image and the source stream.
                                    codecs.Save(image, destStream, saveParameter.OutputFormat, saveParameter.BitsPerPixel);
                                } catch (Exception ex) {
                                    Log.Debug("Could not save image", ex);
                                    return null;
                                }
                                byte[] outputImageBytes = null;
                                if (RasterCodecs.MetadataItemsSupported(image.OriginalFormat) && exportMetadataInfo.ExportType!=ExportMetadataTypes.None) {
                                    /*
                                     * Leadtools destroys oritenntation tag on save, so
                                     * it writes oritenntation tag and XMP to seperate file then combines it in the end.
                                     */
                                    var outputExtension=".jpg";
                                    // The export name's extension follows the target: .tif for
                                    // Tiff, .png for Png, otherwise .jpg. ExportUserMetadata takes
                                    // its temp file extension from this name.
                                    if (targetFormatOutputType==MediaFormatOutputTypes.Tiff) {
                                        outputExtension=".tif";
                                    } else if (targetFormatOutputType==MediaFormatOutputTypes.Png) {
                                        outputExtension=".png";
                                    }
                                    // The caller's exportMetadataInfo is changed in place; for
                                    // example, "photo.tif" with a Png target becomes "photo.png".
                                    exportMetadataInfo.Name=Path.ChangeExtension(exportMetadataInfo.Name,outputExtension);
                                    List<PropertyItem> propertyItems=null;
                                    contentSource.Position=0;
                                    // Property items are read from the unchanged source stream
                                    // through System.Drawing.
                                    using (Image originalImage = Image.FromStream(contentSource)) {
                                        propertyItems=originalImage.PropertyItems.ToList();
                                    }

                                    destStream.Position=0;
                                    using (Image orDocOutput=System.Drawing.Image.FromStream(destStream)) {
                                        // Tag 274 is the EXIF orientation. The output is rotated
                                        // or flipped by the flip type ImageUtil derives from the
                                        // first byte of the source value, before the tag is
                                        // written back.
                                        if (propertyItems.Any(p => p.Id==274)) {
                                            orDocOutput.RotateFlip(ImageUtil.GetReverseOrientationToFlipType(propertyItems.FirstOrDefault(p => p.Id==274).Value[0]));
                                        }
                                        // Every source property item except id 0x8773 is written
                                        // onto the output, replacing any item that has the same
                                        // id.
                                        foreach (PropertyItem propertyItem in propertyItems) {
                                            if (propertyItem.Id!=0x8773) {
                                                orDocOutput.SetPropertyItem(propertyItem);
                                            }
                                        }

                                        using (var memOut=new MemoryStream()) {
                                            // Encoded again in the format LEADTOOLS saved, the
                                            // one the content type names.
                                            orDocOutput.Save(memOut,orDocOutput.RawFormat);
                                            memOut.Position=0;
                                            using (var buffer=new MemoryStream()) {
                                                // xmpDoc must not be null here, or
                                                // ExportUserMetadata throws; the buffer receives the
                                                // re-encoded image with the XMP embedded.
                                                ExportUserMetadata(memOut,xmpDoc,buffer,exportMetadataInfo);
                                                outputImageBytes=buffer.ToArray();
                                            }
                                        }

                                    }

                                    
                                } else {
                                    // Without an export, the bytes LEADTOOLS wrote are used as
                                    // they are.
                                    outputImageBytes=destStream.ToArray();
                                }

                                outputContent = new BinaryHttpMediaContent {
                                    ContentSource = new BufferedMediaContentSource(outputImageBytes)
                                };
                                // The content type comes from the format actually saved, which can
                                // differ from the one requested; for example, a Bmp request for a
                                // format in the replacement table is saved as TIFF.
                                outputContent.ContentType = LeadtoolsUtil.GetContentType(saveParameter.OutputFormat);
                                if (targetFormatOutputType == MediaFormatOutputTypes.WebP || targetFormatOutputType == MediaFormatOutputTypes.WebPAnimated) {
                                    var webPFormat = new ImageFormat();
                                    webPFormat.MediaFormatOutputType = MediaFormatOutputTypes.WebP;
                                    // Returning here, inside the using blocks, still runs the
                                    // finally block below, which disposes the image and the source
                                    // stream.
                                    return WebPConverter.ConvertContent(outputContent, webPFormat, null, exportMetadataInfo);
                                }
                            }
                            Log.Debug("Done converting image");
                            metrics.AddElapsedMetric("Image saved to memory");
                        }
                    } finally {
                        Log.Debug("Clean up after conversion");
                        // Each of these may still be null if an earlier step returned or failed
                        // before it was assigned.
                        srcInfo?.Dispose();
                        image?.Dispose();
                        contentSource?.Dispose();
                    }
                }
                Log.Debug("Return: outputContent.MediaContentReferenceId = " + outputContent.MediaContentReferenceId);
                return outputContent;
            }
        }
        /// <summary>
        /// The codec works on file paths, so the stream is written from its current position to a
        /// randomly named file in a shared Xmp temp folder. The extension is kept so the codec can
        /// tell the format. The XMP is returned in memory and both temp files are deleted.
        /// </summary>
        public static Stream RetrieveXmpStream(Stream imageStream, string ext) {
            var orTempPath=Path.Combine(Path.GetTempPath(),"Xmp");
            if (!Directory.Exists(orTempPath)) {
                Directory.CreateDirectory(orTempPath);
            }
            var orSource=new FileInfo(Path.Combine(orTempPath,Path.GetRandomFileName()+ext));
            File.WriteAllBytes(orSource.FullName,imageStream.ReadAll());
            var orXmlDoc=new FileInfo(Path.Combine(orTempPath,Path.GetRandomFileName()+".xml"));
            File.WriteAllText(orXmlDoc.FullName,"");
            using (var codecs=new RasterCodecs()) {
                try {
                    codecs.ExtractXMPMetadata(orSource.FullName,orXmlDoc.FullName);
                    Log.Debug($"XMP extracted to '{orXmlDoc.FullName}', length: {orXmlDoc.Length} bytes");
                    return new MemoryStream(File.ReadAllBytes(orXmlDoc.FullName));
                } catch (RasterException ex) {
                    // This LEADTOOLS message is taken to mean the source has no XMP and gives
                    // null, which CreateXmpDocument passes on so that Convert falls back to an
                    // empty document. Any other RasterException propagates.
                    if (ex.Message=="Function not successful") {
                        return null;
                    }
                    throw;
                } finally {
                    orSource.Delete();
                    orXmlDoc.Delete();
                }
            }
        }
        /// <summary>
        /// Returns null when no export is requested or the source has no XMP; otherwise it parses
        /// the extracted XMP and appends the export data. The extension of exportMetadataInfo.Name
        /// tells the codec the source format, so at this point the name must still carry the
        /// source's extension; Convert renames it only later.
        /// </summary>
        internal XmpDocument CreateXmpDocument(Stream sourceContent,ExportMetadataInfo exportMetadataInfo) {
            if (exportMetadataInfo==null || exportMetadataInfo.ExportType==ExportMetadataTypes.None) {
                return null;
            }
            using (var codecs=new RasterCodecs()) {
                var metadataStream=RetrieveXmpStream(sourceContent,Path.GetExtension(exportMetadataInfo.Name));

                if (metadataStream == null) {
                    return null;
                }

                var xmpDocument=XmpDocument.FromXmpStream(metadataStream);
                xmpDocument.AppendXmpData(exportMetadataInfo);
                Log.Debug("XMP Updated:");
                Log.Debug(xmpDocument.InnerXml);
                return xmpDocument;
            }

        }
        /// <summary>
        /// With no export requested the source is copied unchanged and destContent is left at its
        /// end; the export branch rewinds it to 0. Only QuasaRoMetadata is handled; any other
        /// type throws NotImplementedException.
        /// </summary>
        public static void ExportUserMetadata(Stream sourceContent,
            XmpDocument doc,MemoryStream destContent,ExportMetadataInfo exportMetadataInfo) {
            if (sourceContent==null) {
                throw new ArgumentNullException("sourceContent");
            }

            if (doc==null) {
                throw new ArgumentNullException("doc");
            }

            if (destContent==null) {
                throw new ArgumentNullException("destContent");
            }

            if (exportMetadataInfo==null || exportMetadataInfo.ExportType==ExportMetadataTypes.None) {
                sourceContent.CopyTo(destContent);
                return;
            }
            // Only the extension of this name is used, giving the temp file a format the codec can
            // recognise.
            var destFile=new FileInfo(exportMetadataInfo.Name);
            var orTempPath=Path.Combine(Path.GetTempPath(),"Xmp");
            if (!Directory.Exists(orTempPath)) {
                Directory.CreateDirectory(orTempPath);
            }
            var orSource=new FileInfo(Path.Combine(orTempPath,Path.GetRandomFileName()+destFile.Extension));
            var orXmlDoc=new FileInfo(Path.Combine(orTempPath,Path.GetRandomFileName()+".xml"));
            // sourceContent is read from its current position, which is why Convert rewinds memOut
            // before the call.
            File.WriteAllBytes(orSource.FullName,sourceContent.ReadAll());
            doc.Save(orXmlDoc.FullName);
            using (var codecs=new RasterCodecs()) {
                if (exportMetadataInfo.ExportType == ExportMetadataTypes.EmbeddedXmp) {
                    // Writes the XML file's metadata into the temp image file on disk; the temp
                    // file is then copied into destContent.
                    codecs.SaveXMPMetadata(orXmlDoc.FullName,orSource.FullName);
                    Log.Debug("XMP Quasaro metadata saved to media file: "+exportMetadataInfo.Name+".");
                }
                else {
                    throw new NotImplementedException($"Exporting MetadataType {exportMetadataInfo.ExportType} is not supported.");
                }

            }
            //copy to destcontent
            using (var fs=File.OpenRead(orSource.FullName)) {
                fs.CopyTo(destContent);
                destContent.Position=0;
            }
            orSource.Delete();
            orXmlDoc.Delete();
        }

        /// <summary>
        /// Builds a copy filled with white and blends the original onto it, with the original's
        /// alpha as the mask, so transparent areas come out white. The caller disposes the input;
        /// the temporary mask is disposed here.
        /// </summary>
        private static RasterImage SetWhiteBackgroundColor(RasterImage image) {
            //double buffer 
            var newImage = image.Clone();
            new FillCommand(RasterColor.White).Run(newImage);

            var tmpMask = image.CreateAlphaImage();
            new FeatherAlphaBlendCommand(image, new LeadPoint(0, 0), new LeadRect(0, 0, image.Width, image.Height),
                tmpMask).Run(newImage);
            tmpMask.Dispose();
            return newImage;
        }

        /// <summary>
        /// Starts from the source format at 24 bpp and lets a Bmp request be redirected for EPS
        /// sources and for formats in the replacement table. It then picks the format and depth for
        /// each output type, and at the end restores the source bit depth whenever the chosen
        /// format equals the source format. For example, a Tiff request for a 1-bpp TIFF source
        /// gives Tif at 1 bpp.
        /// </summary>
        private SaveParameters CalculateSaveParameters(ImageInfo imageInfo, MediaFormatOutputTypes outputType) {
            var saveParamters = new SaveParameters(imageInfo.OriginalFormat, 24);
            if (outputType == MediaFormatOutputTypes.Bmp) {
                //LT doesn't support EPS 
                if (imageInfo.OriginalFormat == RasterImageFormat.Eps) {
                    if (imageInfo.BitsPerPixel < 8) {
                        saveParamters.BitsPerPixel = 8;
                        Log.Warn(
                            string.Format("Leadtools doesn't support output format EPS and {0} BPP. The media is converted to {1} BPP.",
                                imageInfo.BitsPerPixel, saveParamters.BitsPerPixel));
                    } else {
                        // EPS sources of 8 bpp or more are saved as TIFF at their own depth.
                        outputType = MediaFormatOutputTypes.Tiff;
                        saveParamters.BitsPerPixel = imageInfo.BitsPerPixel;
                        Log.Warn(string.Format("Leadtools doesn't support output format EPS and {0} BPP. The media is converted to {1}.", imageInfo.BitsPerPixel,
                            outputType));
                    }
                } else if (_replacementTypes.ContainsKey(imageInfo.OriginalFormat)) {
                    // Formats in the replacement table switch to their mapped type before the
                    // switch below runs.
                    outputType = _replacementTypes[imageInfo.OriginalFormat];
                    Log.Warn(string.Format("Leadtools doesn't support output format {0}. The media is converted to {1}.", imageInfo.OriginalFormat,
                        outputType));
                }
            }


            switch (outputType) {
                case MediaFormatOutputTypes.Jpeg:
                    // JPEG settings come from LeadtoolsJpegUtil, with plain Jpeg as the requested
                    // format.
                    saveParamters = LeadtoolsJpegUtil.OptimizeSaveParameters(saveParamters, RasterImageFormat.Jpeg);
                    break;
                case MediaFormatOutputTypes.Gif:
                    saveParamters.OutputFormat = RasterImageFormat.Gif;
                    saveParamters.BitsPerPixel = 8;
                    break;
                case MediaFormatOutputTypes.Png:
                    saveParamters.OutputFormat = RasterImageFormat.Png;
                    saveParamters.BitsPerPixel = 32;
                    break;
                case MediaFormatOutputTypes.Tiff:
                    saveParamters.OutputFormat = RasterImageFormat.Tif;
                    saveParamters.BitsPerPixel = imageInfo.BitsPerPixel;
                    break;
                // Original keeps GIF as 8-bpp GIF and any JPEG variant as JPEG 4:2:2; everything
                // else becomes 32-bpp PNG. This matches the extensions chosen in
                // CalculateMediaName.
                // WebSafe keeps a GIF, JPEG or PNG source's type and makes anything else PNG, as its content type says.
                case MediaFormatOutputTypes.WebSafe:
                case MediaFormatOutputTypes.Original:
                    // saveParamters.OutputFormat still holds the source format here, so this
                    // branch tests what the source was.
                    if (saveParamters.OutputFormat == RasterImageFormat.Gif) {
                        saveParamters.OutputFormat = RasterImageFormat.Gif;
                        saveParamters.BitsPerPixel = 8;
                    } else if (LeadtoolsJpegUtil.IsJpeg(saveParamters.OutputFormat)) {
                        saveParamters = LeadtoolsJpegUtil.OptimizeSaveParameters(saveParamters, RasterImageFormat.Jpeg422);
                    } else {
                        saveParamters.OutputFormat = RasterImageFormat.Png;
                        saveParamters.BitsPerPixel = 32;
                    }
                    break;
            }

            // Runs after the switch, so any depth set above is replaced by the source depth when
            // the format did not change; a PNG source with Png output keeps its own bpp instead of
            // 32.
            if (saveParamters.OutputFormat == imageInfo.OriginalFormat) {
                // Add BitsPerPixel
                saveParamters.BitsPerPixel = imageInfo.BitsPerPixel;
            }

            return saveParamters;
        }

        /// <summary>
        /// Maps the image's byte order to the color engine's format, and treats any order not
        /// listed as Bgr. The three rejected orders throw, which ConvertColorProfile catches and
        /// logs while keeping the original image.
        /// </summary>
        private static ConversionColorFormat GetColorFormatFromImage(RasterImage imageInfo)
        {
            switch (imageInfo.Order) {
                case RasterByteOrder.Bgr:
                    return ConversionColorFormat.Bgr;
                case RasterByteOrder.Rgb:
                    return ConversionColorFormat.Rgb;
                case RasterByteOrder.Gray:
                case (RasterByteOrder)5:
                case (RasterByteOrder)7:
                    throw new Exception("Unsupported RasterByteOrder " + imageInfo.Order.ToString());
                default:
                    return ConversionColorFormat.Bgr;
            }
        }

        /// <summary>
        /// Returns the input unchanged when no profile is found, when reading the profile fails, or
        /// when the conversion fails. On success it returns a new image converted to sRGB and
        /// disposes the input. bitmap holds the working copy until success and the original after
        /// it, and finally disposes whichever it holds.
        /// </summary>
        private RasterImage ConvertColorProfile(RasterImage image, Stream originalStream) {
            byte[] inputProfileData;
            try {
                inputProfileData = GetNonsRGBICCProfileFromImage(image, originalStream);
            } catch (Exception ex) {
                Log.Warn("Error extracting color profile from Image", ex);
                return image;
            }

            if (inputProfileData == null) {
                return image;
            }

            var result = image;
            RasterImage bitmap = null;
            RasterImage alpha = null;

            try {
                bitmap = new RasterImage(image);

                // can't convert to RGB24 if we have more than 24 bpp, so we strip out the alpha channel (if there is any) and save it
                if (bitmap.BitsPerPixel > 24) {
                    alpha = bitmap.CreateAlphaImage();

                    new ColorResolutionCommand {
                        BitsPerPixel = 24,
                        Mode = ColorResolutionCommandMode.InPlace
                    }.Run(bitmap);
                }

                using (var engine = new RasterColorConverterEngine()) {
                    var param = new ConversionParameters {
                        Method = ConversionMethodFlags.IccProfile,
                        ActiveMethod = ConversionMethodFlags.IccProfile,
                        InputProfileData = inputProfileData,
                        OutputProfileData = Resources.sRGB_Color_Space_Profile
                    };

                    // The format is taken from the original image and used for both input and
                    // output, so only the color profile changes.
                    var format = GetColorFormatFromImage(image);
                    engine.Start(format, format, param);
                    // Converts in place, with the bitmap's own pixel buffer as both source and
                    // destination.
                    engine.ConvertToImage((IntPtr)bitmap.Data, 0, bitmap, bitmap.Width, bitmap.Height, 0, 0);
                    engine.Stop();
                }

                if (alpha != null) {
                    bitmap.SetAlphaImage(alpha);
                }

                // After this swap the finally block disposes the input image and the alpha copy,
                // never the result.
                result = bitmap;
                bitmap = image; // dispose the original image
            } catch (Exception e) {
                Log.Warn("Cannot convert color profile in image. Using original image instead.", e);
            } finally {
                if (alpha != null) {
                    alpha.Dispose();
                }

                if (bitmap != null) {
                    bitmap.Dispose();
                }
            }

            return result;
        }

        /// <summary>
        /// Looks for the source profile in this order: an ICC profile embedded in the raw stream,
        /// then the EXIF color space tag, then the EXIF interoperability index. It returns null for
        /// sRGB or when nothing is found and the bundled Adobe RGB data for Adobe RGB. For cases it
        /// cannot serve it throws QuasaRoConversionException, which ConvertColorProfile catches,
        /// keeping the image unchanged.
        /// </summary>
        internal byte[] GetNonsRGBICCProfileFromImage(RasterImage image, Stream originalStream) {
            try {
                originalStream.Position = 0;
                // The stream is rewound before both the check and the read, because each of them
                // reads the stream.
                if (IccProfileExtended.ImageHasIccProfile(originalStream, 1)) {
                    var extendedProfile = new IccProfileExtended();
                    originalStream.Position = 0;
                    extendedProfile.ReadFromImage(originalStream, 1);
                    Log.Debug("Read icc data: " + extendedProfile.Data.Length);

                    return extendedProfile.Data;
                }
            } catch (Exception e) {
                // Any failure reading the embedded profile is wrapped so that the caller can log
                // it and keep the original colors.
                throw new QuasaRoConversionException("Error reading color profile from image. " + e.Message, e);
            }

            if (image.Tags == null) {
                return null;
            }

            // SingleOrDefault throws if the tag occurs more than once.
            var tag = image.Tags.SingleOrDefault(t => t.Id == 40961);
            if (tag != null) {
                int colorSpace = tag.ToInt32()[0];
                Log.Debug("EXIF Color space: " + colorSpace);

                // Color space values other than the four listed fall through to the
                // interoperability check.
                switch (colorSpace) {
                    case 1: // sRGB
                        return null;
                    case 2: // Adobe RGB
                        return Resources.AdobeRGB1998;
                    case 65533:
                        // Wide gamut RGB
                        throw new QuasaRoConversionException("EXIF colorSpace indicates Wide Gamut RGB but profile was not found on server");
                    case 65534: // ICC_Profile:
                        throw new QuasaRoConversionException("EXIF colorSpace indicates ICC Profile but no profile was embedded");
                }
            }

            // The interoperability index is consulted only when the color space tag is missing or
            // holds an unlisted value.
            tag = image.Tags.SingleOrDefault(t => t.Id == 1);
            if (tag != null) {
                // "M98" | "R98" | "R03" | "THM"

                string interopIndex = tag.ToString().ToUpper();
                Log.Debug("EXIF InteropIndex: " + interopIndex);

                // The index is upper-cased first, so "r98" matches. Only R03 and R98 are accepted,
                // and any other index, THM included, throws.
                switch (interopIndex) {
                    case "R03":
                        return Resources.AdobeRGB1998;
                    case "R98":
                        return null;
                    default:
                        throw new QuasaRoConversionException("EXIF interopIndex '" + interopIndex + "' is not supported");
                }
            }

            return null;
        }

        /// <summary>
        /// ConversionUtil expands the target format into effects for the source size and area of
        /// interest. CreateEffect translates each one, and the nulls it returns for effects that do
        /// not touch pixels are dropped, so the list keeps the original order of the pixel effects.
        /// </summary>
        internal IList<IConversionEffect> GetEffects(MediaFormatBase targetFormat, Size orgSize, AreaOfInterest areaOfInterest) {
            return ConversionUtil
                    .GetEffects(targetFormat, orgSize, areaOfInterest)
                    .Select(CreateEffect)
                    .Where(e => e != null)
                    .ToList();
        }

        /// <summary>
        /// Unknown effect types throw NotSupportedException, so IsEffectSupported in CanConvert
        /// must accept only the types handled here or skipped here.
        /// </summary>
        private IConversionEffect CreateEffect(Effect effect) {
            if (effect == null) {
                throw new ArgumentNullException("effect");
            }

            if (effect is CompressionQualityEffect) {
                //skip this effect
                return null;
            }

            if (effect is ChangeOutputFormatEffect) {
                //skip this effect
                return null;
            }

            if (effect is ExportMetadataEffect) {
                //skip this effect
                return null;
            }
            var cropEffect = effect as CropEffect;
            if (cropEffect != null) {
                return new LeadtoolsCropEffect(cropEffect);
            }

            var resizeEffect = effect as ResizeEffect;
            if (resizeEffect != null) {
                return new LeadtoolsResizeEffect(resizeEffect);
            }

            var maskEffect = effect as UnsharpMaskEffect;
            if (maskEffect != null) {
                return new LeadtoolsUnsharpMaskEffect(maskEffect);
            }

            throw new NotSupportedException(string.Format("Effects of type {0} is not supported by {1}", effect.GetType(), GetType().Name));
        }

        /// <summary>
        /// Before the effects run, a transparent PNG below 24 bpp or a non-animated GIF with
        /// transparency is expanded to 24 bpp using its palette and given an alpha mask built from
        /// a region of its transparent color. Each effect then receives the previous result. With
        /// skipUnsuccessfulEffects false the first result that is not a success is returned at
        /// once; with true the chain goes on and the last result is returned.
        /// </summary>
        internal EffectResultInfo ApplyImageConversion(RasterCodecs codec, ImageInfo sourceImageInfo, RasterImage image,
                IList<IConversionEffect> effectList, bool skipUnsuccessfulEffects, AreaOfInterest areaOfInterest) {
            bool transparent_tranparentcolor = (image.OriginalFormat == RasterImageFormat.Png) && (sourceImageInfo.CodecsImageInfo.HasAlpha || image.Transparent);
            bool palette = (image.OriginalFormat == RasterImageFormat.Gif) && (image.TransparentColor.ToRgb() != 0 || image.Transparent);
            bool isAnimation = (image.OriginalFormat == RasterImageFormat.Gif) && (image.PageCount > 1);
            // && binds tighter than ||, so the GIF case is decided by palette && !isAnimation on
            // its own. For example, an 8-bpp PNG with Transparent set qualifies, while a 32-bpp
            // PNG and an animated GIF do not.
            if ((transparent_tranparentcolor & (sourceImageInfo.CodecsImageInfo.BitsPerPixel < 24) & image.Transparent) || palette && !isAnimation) {

                // Prefers the palette from the header info and falls back to the loaded image's
                // palette.
                var imageColors = sourceImageInfo.CodecsImageInfo.GetPalette() ?? image.GetPalette();
                new ColorResolutionCommand(ColorResolutionCommandMode.InPlace, 24, sourceImageInfo.CodecsImageInfo.Order, RasterDitheringMethod.None,
                    ColorResolutionCommandPaletteFlags.UsePaletteColors, imageColors).Run(image);
                image.AddColorToRegion(image.TransparentColor, RasterRegionCombineMode.SetNot);
                RasterImage region = image.CreateMaskFromRegion();
                image.SetAlphaImage(region);
                region.Dispose();
            }

            // The starting result carries a canvas of the source size, so the first effect sees
            // the original dimensions.
            var result = new EffectResultInfo(new CanvasInfo(sourceImageInfo.Size));

            if (effectList != null && effectList.Count > 0) {
                foreach (var effect in effectList) {
                    // Effects that do not implement IRasterImageEffect are passed over and leave
                    // the result unchanged.
                    if (effect is IRasterImageEffect leadtoolsEffect) {
                        result = leadtoolsEffect.ApplyEffect(image, codec, result, sourceImageInfo, areaOfInterest);

                        if (!skipUnsuccessfulEffects && result.Result != EffectResults.Success) {
                            return result;
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Derived only from the target's output type and the original content type, without
        /// opening the image.
        /// </summary>
        public override string CalculateContentType(DbMediaContentReference originalContentReference, MediaFormatBase format) {
            if (originalContentReference == null) {
                throw new ArgumentNullException("originalContentReference");
            }

            if (format == null) {
                throw new ArgumentNullException("format");
            }

            return QuasaRo.Common.Lib.Web.ContentTypeUtil.CalculateContentType(format.CalculateOutputType(), originalContentReference.ContentType);
        }

        public override void ApplyFormatOnMedia(IMediaFormat format, Media media) {
            ImageConverter.ApplyFormatOnMedia(format, media);
        }

        /// <summary>
        /// For Original output, GIF and JPEG keep their extension in lower case and
        /// everything else becomes PNG: "Photo.JPG" gives "Photo.jpg", and "scan.tif" or a name
        /// without an extension gives a ".png" name.
        /// </summary>
        public override string CalculateMediaName(DbMediaContentReference originalContentReference, MediaFormatBase format, string contentType) {
            if (format.CalculateOutputType() == MediaFormatOutputTypes.Original) {
                var result = MediaNameUtil.GetMediaNameWithoutExtension(originalContentReference.Name);

                // A name without an extension gives null here, which is treated as empty and so
                // ends up with .png.
                var extension = MediaNameUtil.GetExtension(originalContentReference.Name) ?? string.Empty;
                string newExtension;
                var lower = extension.ToLower();
                if (lower == ".gif" || lower == ".jpg" || lower == ".jpeg") {
                    newExtension = extension.ToLower();
                } else {
                    newExtension = ".png";
                }

                return result + newExtension;
            } else {
                return base.CalculateMediaName(originalContentReference, format, contentType);
            }
        }

        public bool PreserverIptc { get; set; }

        /// <summary>
        /// Used when neither the format nor an effect supplies a quality; Convert maps it through
        /// LeadtoolsUtil to the PNG and JPEG quality factors.
        /// </summary>
        internal byte DefaultImageCompressionQuality { get; set; }
    }
}
