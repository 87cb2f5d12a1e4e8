using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Castle.DynamicProxy;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.IO;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Analysers.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Conversion;
using QuasaRo.Core.Conversion.Effects;
using Xunit;
using ImageFormat = QuasaRo.Common.Data.ImageFormat;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Tests.Conversion
{
    public class ConversionTests
    {
        static byte[] Save(int width, int height, System.Drawing.Imaging.ImageFormat format)
        {
            using (var bitmap = new Bitmap(width, height))
            {
                using (var g = Graphics.FromImage(bitmap))
                {
                    g.Clear(Color.White);
                    g.FillEllipse(Brushes.DarkRed, 0, 0, width, height);
                }
                var ms = new MemoryStream();
                bitmap.Save(ms, format);
                return ms.ToArray();
            }
        }

        static BinaryHttpMediaContent Content(byte[] bytes, string contentType, string name) =>
            new BinaryHttpMediaContent { ContentSource = new BufferedMediaContentSource(bytes), ContentType = contentType, Name = name };

        /// <summary>The media content service the host gives a converter: it hands back the stored bytes.</summary>
        class Storage : IInterceptor, IServiceFactory
        {
            public byte[] Bytes;
            public void Intercept(IInvocation invocation) =>
                invocation.ReturnValue = invocation.Method.Name == "GetMediaContent" ? Content(Bytes, "image/png", "a.png") : null;
            public T GetService<T>() where T : IService => (T)new ProxyGenerator().CreateInterfaceProxyWithoutTarget(typeof(IMediaContentService), this);
        }

        static Bitmap Decode(MediaContent content) =>
            new Bitmap(((BinaryHttpMediaContent)content).ContentSource.GetStream());

        static object Value(IList<RawMetadata> metadata, string name) => metadata.Single(m => m.Name == name).Value;

        [Theory]
        [InlineData(ResizeMode.ScaleToFit, 100, 100, 100, 50)]
        [InlineData(ResizeMode.ScaleToFill, 50, 50, 50, 50)]
        [InlineData(ResizeMode.None, 60, 20, 60, 20)]
        public void LeadtoolsConverter_CropsResizesSharpensAndChangesFormat(ResizeMode mode, int width, int height, int expectedWidth, int expectedHeight)
        {
            var converter = new LeadtoolsConverter();
            converter.Init(new Storage { Bytes = Save(240, 140, System.Drawing.Imaging.ImageFormat.Png) });
            var format = new ImageFormat();
            format.Effects.AddRange(new Effect[] { new CropEffect(20, 20, 200, 100), new ResizeEffect(width, height, mode),
                new UnsharpMaskEffect(1.0, 100, 0), new CompressionQualityEffect(70), new ChangeOutputFormatEffect("image/jpeg") });

            var result = converter.Convert(new DbMediaContentReference { Name = "a.png", ContentType = "image/png" }, format, null, null);

            Assert.Equal("image/jpeg", result.ContentType);
            using (var bitmap = Decode(result))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, bitmap.RawFormat.Guid);
                Assert.Equal(new Size(expectedWidth, expectedHeight), bitmap.Size);
            }
        }

        [Fact]
        public void LeadtoolsConverter_LowerQualityGivesSmallerJpeg()
        {
            var converter = new LeadtoolsConverter();
            converter.Init(new Storage { Bytes = Save(200, 200, System.Drawing.Imaging.ImageFormat.Png) });
            Func<byte, long> size = quality =>
            {
                var format = new ImageFormat();
                format.Effects.AddRange(new Effect[] { new CompressionQualityEffect(quality), new ChangeOutputFormatEffect("image/jpeg") });
                var result = (BinaryHttpMediaContent)converter.Convert(new DbMediaContentReference { Name = "a.png", ContentType = "image/png" }, format, null, null);
                return result.ContentSource.GetStream().Length;
            };
            Assert.True(size(10) < size(95));
        }

        [Fact]
        public void LeadtoolsConverter_ExportsMetadataInTheRequestedFormat()
        {
            var converter = new LeadtoolsConverter();
            converter.Init(new Storage { Bytes = Save(40, 30, System.Drawing.Imaging.ImageFormat.Jpeg) });
            var export = new ExportMetadataInfo { ExportType = ExportMetadataTypes.EmbeddedXmp, Name = "a.jpg", MediaItemId = 42 };
            var temp = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "Xmp"));
            var tempFiles = temp.GetFiles().Length;

            var result = (BinaryHttpMediaContent)converter.Convert(new DbMediaContentReference { Name = "a.jpg", ContentType = "image/jpeg" },
                new ImageFormat { MediaFormatOutputType = MediaFormatOutputTypes.Png }, null, export);

            Assert.Equal("image/png", result.ContentType);
            Assert.Equal(tempFiles, temp.GetFiles().Length);
            Assert.Contains("MediaItemId>42<", System.Text.Encoding.UTF8.GetString(result.ContentSource.GetStream().ReadAll()));
            using (var bitmap = Decode(result))
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Png.Guid, bitmap.RawFormat.Guid);
        }

        [Fact]
        public void LeadtoolsAnalyser_ReadsSizeAndExif()
        {
            // A JPEG with an EXIF block holding Make = "QuasaRo" (IFD0 tag 0x010F, ASCII).
            var jpeg = Save(64, 32, System.Drawing.Imaging.ImageFormat.Jpeg);
            var make = System.Text.Encoding.ASCII.GetBytes("QuasaRo\0");
            var tiff = new List<byte> { 0x49, 0x49, 0x2A, 0, 8, 0, 0, 0, 1, 0, 0x0F, 0x01, 2, 0, (byte)make.Length, 0, 0, 0, 26, 0, 0, 0, 0, 0, 0, 0 };
            tiff.AddRange(make);
            var app1 = new List<byte> { 0xFF, 0xE1, (byte)((tiff.Count + 8) >> 8), (byte)(tiff.Count + 8), (byte)'E', (byte)'x', (byte)'i', (byte)'f', 0, 0 };
            app1.AddRange(tiff);
            var bytes = jpeg.Take(2).Concat(app1).Concat(jpeg.Skip(2)).ToArray();

            var metadata = new LeadtoolsAnalyser().ReadMetadata(Content(bytes, "image/jpeg", "a.jpg"));

            Assert.Equal(64, Value(metadata, "ImageWidth"));
            Assert.Equal(32, Value(metadata, "ImageHeight"));
            Assert.Contains(metadata, m => m.Name == "Make" && "QuasaRo".Equals(m.Value));
        }

        [Fact]
        public void WebP_ConvertThenAnalyse()
        {
            var format = new ImageFormat { MediaFormatOutputType = MediaFormatOutputTypes.WebP };
            format.Effects.Add(new ResizeEffect(40, 40, ResizeMode.ScaleToFit));

            var webp = (BinaryHttpMediaContent)WebPConverter.ConvertContent(Content(Save(80, 60, System.Drawing.Imaging.ImageFormat.Png), "image/png", "a.png"), format, null, null);
            var metadata = new WebPAnalyser().ReadMetadata(webp);

            Assert.Equal("image/webp", webp.ContentType);
            Assert.Equal("a.webp", webp.Name);
            Assert.Equal(40, Value(metadata, "ImageWidth"));
            Assert.Equal(30, Value(metadata, "ImageHeight"));
        }

        [Fact]
        public void LeadtoolsConverter_GivesNullForBytesThatAreNoImage()
        {
            var converter = new LeadtoolsConverter();
            converter.Init(new Storage { Bytes = System.Text.Encoding.ASCII.GetBytes("not an image at all") });

            Assert.Null(converter.Convert(new DbMediaContentReference { Name = "a.png", ContentType = "image/png" }, new ImageFormat(), null, null));
        }

        [Theory]
        [InlineData("Photo.JPG", "Photo.jpg")]
        [InlineData("scan.tif", "scan.png")]
        [InlineData("clip.webp", "clip.png")]
        public void LeadtoolsConverter_OriginalOutputKeepsOnlyWebExtensions(string name, string expected)
        {
            var format = new ImageFormat { MediaFormatOutputType = MediaFormatOutputTypes.Original };

            Assert.Equal(expected, new LeadtoolsConverter().CalculateMediaName(new DbMediaContentReference { Name = name }, format, null));
        }

        [Fact]
        public void WebPConverter_TurnsGifOutputIntoWebP()
        {
            var format = new ImageFormat();
            format.Effects.Add(new ChangeOutputFormatEffect("image/gif"));

            var result = (BinaryHttpMediaContent)WebPConverter.ConvertContent(Content(Save(20, 20, System.Drawing.Imaging.ImageFormat.Png), "image/png", "a.png"), format, null, null);

            Assert.Equal("image/webp", result.ContentType);
            Assert.Equal("a.webp", result.Name);
        }

        [Fact]
        public void MakeTransparentGif_ReadsA16ColourTableAsColours()
        {
            using (var bitmap = new Bitmap(4, 1, System.Drawing.Imaging.PixelFormat.Format4bppIndexed))
            {
                var palette = bitmap.Palette;
                palette.Entries[0] = Color.FromArgb(0x21, 0x96, 0xF3);
                bitmap.Palette = palette;

                using (var result = bitmap.MakeTransparentGif(Color.White))
                    Assert.Equal(palette.Entries[0].ToArgb(), result.Palette.Entries[0].ToArgb());
            }
        }

        [Fact]
        public void IsTransparent_ReadsIndexedPixelsThroughThePalette()
        {
            using (var bitmap = new Bitmap(4, 1, System.Drawing.Imaging.PixelFormat.Format8bppIndexed))
            {
                var palette = bitmap.Palette;
                palette.Entries[1] = Color.Transparent; // no pixel uses it: all are index 0, opaque black
                bitmap.Palette = palette;

                Assert.False(bitmap.IsTransparent());
            }
        }

        [Fact]
        public void RotateEffect_GivesLaterEffectsTheRotatedCanvas()
        {
            using (var codecs = new Leadtools.Codecs.RasterCodecs())
            using (var image = codecs.Load(new MemoryStream(Save(200, 100, System.Drawing.Imaging.ImageFormat.Png))))
            {
                var info = new ImageInfo(image, null);
                var rotated = new RotateEffect { Configuration = new RotateEffectConfiguration { Angle = 9000 } }.ApplyEffect(image, codecs, new CanvasInfo(info.Size), info, null);
                new LeadtoolsResizeEffect(new ResizeEffect(50, 50, ResizeMode.ScaleToFill)).ApplyEffect(image, codecs, rotated, info, null);

                Assert.Equal(new Size(50, 50), new Size(image.Width, image.Height));
            }
        }

        [Fact]
        public void FfProbeAnalyser_ReadsDurationSizeAndBitrate()
        {
            var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10 -f lavfi -i sine -t 2 -c:v mpeg4 -c:a aac -shortest \"{path}\"") { UseShellExecute = false }).WaitForExit();
            ApplicationSettings.Instance.FfProbePath = "/usr/bin/ffprobe";
            try
            {
                var metadata = new FfProbeAnalyser().ReadMetadata(Content(File.ReadAllBytes(path), "video/mp4", "a.mp4"));

                Assert.Equal(64, Value(metadata, "ImageWidth"));
                Assert.Equal(48, Value(metadata, "ImageHeight"));
                Assert.InRange((double)Value(metadata, "Duration"), 1.9, 2.2);
                Assert.True((int)Value(metadata, "VideoBitrate") > 0);
                Assert.True((int)Value(metadata, "AudioBitrate") > 0);
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void DefaultIconConverter_GivesIconForDocument()
        {
            var format = new ImageFormat { MediaFormatOutputType = MediaFormatOutputTypes.Png, Width = 64, Height = 64 };
            var converter = new DefaultIconConverter();

            var icon = converter.Convert(new DbMediaContentReference { Name = "Report.PDF", ContentType = "application/pdf" }, format, null, null);

            Assert.Equal("image/png", icon.ContentType);
            Assert.Equal("Report.png", icon.Name);
            using (var bitmap = Decode(icon))
            {
                Assert.Equal(new Size(64, 64), bitmap.Size);
            }
            Assert.Null(converter.Convert(new DbMediaContentReference { Name = "data.unknownext" }, format, null, null));
        }
    }
}
