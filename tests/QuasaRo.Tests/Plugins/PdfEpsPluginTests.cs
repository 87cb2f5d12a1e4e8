using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using Castle.DynamicProxy;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.PdfEpsPlugin;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Tests.Plugins
{
    /// <summary>
    /// Runs Debian's Ghostscript through stubs/Ghostscript (the Windows console program name the plug-in looks for).
    /// </summary>
    public class PdfEpsPluginTests
    {
        const string Eps = "%!PS-Adobe-3.0 EPSF-3.0\n%%BoundingBox: 0 0 199 99\n0 0 1 setrgbcolor 0 0 100 50 rectfill\n";

        static PdfEpsPluginTests()
        {
            var stubs = Environment.GetEnvironmentVariable("QUASARO_STUBS");
            var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
            while (string.IsNullOrEmpty(stubs) && !Directory.Exists(Path.Combine(dir.FullName, "stubs", "Ghostscript"))) dir = dir.Parent;
            GhostScriptInstallation.GhostScriptPath = Path.Combine(string.IsNullOrEmpty(stubs) ? Path.Combine(dir.FullName, "stubs") : stubs, "Ghostscript");
        }

        /// <summary>A 200 x 100 point page, made with Ghostscript's PDF writer.</summary>
        static byte[] Pdf()
        {
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N")));
            File.WriteAllText(Path.Combine(dir.FullName, "page.ps"), "<< /PageSize [200 100] >> setpagedevice 0 0 1 setrgbcolor 0 0 100 50 rectfill showpage\n");
            using (var gs = Process.Start(new ProcessStartInfo("gs", "-q -dSAFER -dNOPAUSE -dBATCH -sDEVICE=pdfwrite -sOutputFile=page.pdf page.ps") { WorkingDirectory = dir.FullName, UseShellExecute = false }))
                gs.WaitForExit();
            var bytes = File.ReadAllBytes(Path.Combine(dir.FullName, "page.pdf"));
            dir.Delete(true);
            return bytes;
        }

        class Storage : IInterceptor, IServiceFactory
        {
            public MediaContent Content;
            public void Intercept(IInvocation invocation) => invocation.ReturnValue = invocation.Method.Name == "GetMediaContent" ? Content : null;
            public T GetService<T>() where T : IService => (T)new ProxyGenerator().CreateInterfaceProxyWithoutTarget(typeof(IMediaContentService), this);
        }

        [Theory]
        [InlineData("doc.pdf", "application/pdf")]
        [InlineData("logo.eps", "application/postscript")]
        public void DocumentIsAnalysedAndRenderedToAJpegThumbnail(string name, string contentType)
        {
            var bytes = name.EndsWith(".pdf") ? Pdf() : System.Text.Encoding.ASCII.GetBytes(Eps);
            Func<BinaryHttpMediaContent> content = () => new BinaryHttpMediaContent { ContentSource = new BufferedMediaContentSource(bytes), ContentType = contentType, Name = name };

            var metadata = new PdfEpsAnalyser().ReadMetadata(content());
            Assert.Equal(200, metadata.Single(m => m.Name == "ImageWidth").Value);
            Assert.Equal(100, metadata.Single(m => m.Name == "ImageHeight").Value);

            var converter = new PdfEpsConverter();
            converter.Init(new Storage { Content = content() });
            var format = new ThumbnailFormat();
            format.Effects.Add(new ResizeEffect(100, 100, ResizeMode.ScaleToFit));
            format.Effects.Add(new ChangeOutputFormatEffect("image/jpeg"));

            var thumbnail = (BinaryHttpMediaContent)converter.Convert(new DbMediaContentReference { Name = name, ContentType = contentType }, format, null, null);

            using (var bitmap = new Bitmap(thumbnail.ContentSource.GetStream()))
            {
                Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, bitmap.RawFormat.Guid);
                Assert.Equal(new Size(100, 50), bitmap.Size);
                Assert.True(bitmap.GetPixel(10, 40).B > 200 && bitmap.GetPixel(10, 40).R < 80); // the blue rectangle, bottom left
            }
        }
    }
}
