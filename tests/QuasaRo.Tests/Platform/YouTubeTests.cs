using System;
using System.Drawing;
using Castle.DynamicProxy;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Conversion;
using QuasaRo.Tests.Services;
using Xunit;

namespace QuasaRo.Tests.Platform
{
    public sealed class VideoSiteStandIn : StandIn { public VideoSiteStandIn() : base("VideoSite") { } }

    /// <summary>
    /// The video storage and converter, made from the type names the core registers them by,
    /// against the video-site stand-in whose addresses the settings give.
    /// </summary>
    public class YouTubeTests : IClassFixture<VideoSiteStandIn>
    {
        const int StorageTypeId = 7;
        readonly IMediaStorage _storage = (IMediaStorage)Activator.CreateInstance(Type.GetType("QuasaRo.Core.YouTube.Storage.YouTubeMediaStorage,QuasaRo.Core.YouTube", true));

        public YouTubeTests(VideoSiteStandIn site)
        {
            var settings = CoreConfigurationSection.Instance.AppSettings;
            settings["YouTubeMediaStorage_DeveloperKey"] = "dev-key";
            settings["YouTubeMediaStorage_Username"] = "media@example.org";
            settings["YouTubeMediaStorage_Password"] = "secret";
            settings["YouTubeMediaStorage_ClientLoginUrl"] = site.BaseUrl + "/accounts/ClientLogin";
            settings["YouTubeMediaStorage_UploadUrl"] = site.BaseUrl + "/feeds/api/users/default/uploads";
            settings["YouTubeMediaStorage_PreviewImageUrl"] = site.BaseUrl + "/vi/";
        }

        /// <summary>The media storage service the host gives a converter: it knows the video storage.</summary>
        class Services : IInterceptor, IServiceFactory
        {
            public IMediaStorage Storage;
            public void Intercept(IInvocation invocation) =>
                invocation.ReturnValue = invocation.Method.Name == "GetMediaStorage" && (int)invocation.Arguments[0] == StorageTypeId ? Storage : null;
            public T GetService<T>() where T : IService => (T)new ProxyGenerator().CreateInterfaceProxyWithoutTarget(typeof(T), this);
        }

        [Fact]
        public void Video_IsUploaded_AndGivesItsEmbedAndThumbnail()
        {
            var content = new BinaryHttpMediaContent { ContentSource = new BufferedMediaContentSource(new byte[] { 1, 2, 3, 4, 5 }), ContentType = "video/mp4", Name = "clip & co.mp4" };
            Assert.True(_storage.CanStoreMedia(content));

            _storage.StoreMedia(content);

            Assert.Matches("^[A-Za-z0-9_-]{11}$", content.MediaStorageValue);
            var reference = new DbMediaContentReference { MediaContentReferenceId = "r1", Name = "clip.mp4", MediaStorageTypeId = StorageTypeId, MediaStorageValue = content.MediaStorageValue, ContentType = content.ContentType };
            Assert.Null(_storage.ReadMediaContent(reference, MediaContentRequestParameters.Stream));
            var embed = (ExternalMediaContent)_storage.ReadMediaContent(reference, MediaContentRequestParameters.UriOrStream);
            Assert.Equal("http://www.youtube.com/embed/" + content.MediaStorageValue, embed.RedirectUrl);

            var converter = (MediaConverterBase)Activator.CreateInstance(Type.GetType("QuasaRo.Core.YouTube.YouTubeConverter,QuasaRo.Core.YouTube", true));
            converter.Init(new Services { Storage = _storage });
            var thumbnail = new ThumbnailFormat();
            thumbnail.Effects.Add(new ResizeEffect(120, 90, ResizeMode.ScaleToFit));
            var image = (BinaryHttpMediaContent)converter.Convert(reference, thumbnail, null, null);
            Assert.Equal("image/jpeg", image.ContentType);
            using (var bitmap = new Bitmap(image.ContentSource.GetStream()))
            {
                Assert.Equal(new Size(120, 90), bitmap.Size);
            }

            // a video the site does not know has no preview: the placeholder stands in for now
            reference.MediaStorageValue = "unknownvid0";
            var e = Assert.Throws<TemporaryConversionException>(() => converter.Convert(reference, thumbnail, null, null));
            Assert.NotNull(e.TemporaryContent);
        }

        [Fact]
        public void Upload_IsRefused_WithoutCredentials()
        {
            CoreConfigurationSection.Instance.AppSettings["YouTubeMediaStorage_Password"] = "";
            var content = new BinaryHttpMediaContent { ContentSource = new BufferedMediaContentSource(new byte[] { 1 }), ContentType = "video/mp4", Name = "a.mp4" };
            Assert.Throws<System.Net.WebException>(() => _storage.StoreMedia(content));
        }
    }
}
