using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Util;
using Xunit;
#pragma warning disable 618
using ContentTypeUtil = QuasaRo.Core.Conversion.ContentTypeUtil;

namespace QuasaRo.Tests.Core
{
    public class MediaUrlAndContentTypeTests
    {
        [Fact]
        public void CreateUrl_PutsTheEncodedKeyUnderTheMediaSegment()
        {
            var url = MediaUrlUtil.CreateUrl(new Uri("http://host.example/iv/"), "12/O'Neil photo&&x.jpg");

            Assert.Equal("http://host.example/iv/media/12/ONeil_photo-x.jpg", url.ToString());
            Assert.Equal("http://host.example/iv/publishedmedia/Download/k/a.jpg",
                MediaUrlUtil.CreateUrl(new Uri("http://host.example/iv/"), "k/a.jpg", true, true).ToString());
        }

        [Fact]
        public void CreateUrl_KeepsTheHostOfAProtocolRelativeBase()
        {
            var url = MediaUrlUtil.CreateUrl(new Uri("//cdn.example/assets?x=1", UriKind.Relative), "key/a.jpg");

            Assert.Equal("//cdn.example/assets/media/key/a.jpg?x=1", url.ToString());
        }

        [Fact]
        public void WebSafeOutput_KeepsWebTypes_AndTurnsOthersIntoPng()
        {
            Assert.Equal(ContentTypeUtil.ImageJpeg, ContentTypeUtil.CalculateContentType(MediaFormatOutputTypes.WebSafe, "IMAGE/JPEG".ToLower()));
            Assert.Equal(ContentTypeUtil.ImagePng, ContentTypeUtil.CalculateContentType(MediaFormatOutputTypes.WebSafe, ContentTypeUtil.ImageTiff));
            Assert.Equal(ContentTypeUtil.ApplicationOctetStream, ContentTypeUtil.CalculateContentType((MediaFormatOutputTypes)12345, ContentTypeUtil.ImagePng));
        }

        [Fact]
        public void MediaNames_GetTheExtensionOfTheOutputType()
        {
            Assert.Equal(".png", MediaNameUtil.GetExtension(".png", MediaFormatOutputTypes.Original));
            Assert.Equal(".jpg", MediaNameUtil.GetExtension(".tif", MediaFormatOutputTypes.Original));
            Assert.Throws<ArgumentException>(() => MediaNameUtil.GetExtension("png", MediaFormatOutputTypes.Original));
        }
    }
}
