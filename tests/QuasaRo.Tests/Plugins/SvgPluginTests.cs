using System.Linq;
using System.Text;
using System.Xml.Linq;
using Castle.DynamicProxy;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.SvgPlugin;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Tests.Plugins
{
    public class SvgPluginTests
    {
        const string Svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"100mm\" height=\"50mm\"><rect width=\"10\" height=\"10\"/></svg>";

        /// <summary>The media content service the host gives a converter: it hands back the stored SVG.</summary>
        class Storage : IInterceptor, IServiceFactory
        {
            public void Intercept(IInvocation invocation) => invocation.ReturnValue = invocation.Method.Name == "GetMediaContent" ? Content() : null;
            public T GetService<T>() where T : IService => (T)new ProxyGenerator().CreateInterfaceProxyWithoutTarget(typeof(IMediaContentService), this);
        }

        static BinaryHttpMediaContent Content() =>
            new BinaryHttpMediaContent { ContentSource = new BufferedMediaContentSource(Encoding.UTF8.GetBytes(Svg)), ContentType = "image/svg+xml", Name = "a.svg" };

        [Fact]
        public void SvgIsAnalysedAndGivenAViewBoxAndTheThumbnailSize()
        {
            var metadata = new SvgAnalyser().ReadMetadata(Content());
            var width = (int)metadata.Single(m => m.Name == "ImageWidth").Value;
            var height = (int)metadata.Single(m => m.Name == "ImageHeight").Value;
            Assert.Equal(378, width);   // 100 mm at 96 px per inch
            Assert.Equal(189, height);

            var converter = new SvgConverter();
            converter.Init(new Storage());
            var reference = new DbMediaContentReference { Name = "a.svg", ContentType = "image/svg+xml", Media = new Image { ContentType = "image/svg+xml", Width = width, Height = height } };
            var format = new ThumbnailFormat();
            format.Effects.Add(new ResizeEffect(100, 100, ResizeMode.ScaleToFit));

            var converted = (BinaryHttpMediaContent)converter.Convert(reference, format, null, null);
            var media = (Image)new SvgMediaInformationGenerator().GenerateConvertedMediaInformation(
                new ConvertedMediaInformationRequest { Reference = reference, OriginalMedia = reference.Media, Converter = converter, Format = format });

            Assert.Equal("0 0 378 189", (string)XDocument.Load(converted.ContentSource.GetStream()).Root.Attribute("viewBox"));
            Assert.Equal(new[] { 100, 50 }, new[] { media.Width, media.Height });
        }

        [Fact]
        public void WebPOutputIsRefused()
        {
            var format = new ThumbnailFormat();
            format.Effects.Add(new ChangeOutputFormatEffect("image/webp"));

            Assert.False(new SvgConverter().CanConvert(new DbMediaContentReference { ContentType = "image/svg+xml" }, format));
        }
    }
}
