using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using Castle.DynamicProxy;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Vidispine;
using QuasaRo.Core.Vidispine.Data;
using QuasaRo.Core.Vidispine.Storage;
using QuasaRo.Core.Windows;
using QuasaRo.Tests.Services;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using Xunit;

namespace QuasaRo.Tests.Video
{
    public sealed class VidispineStandIn : StandIn { public VidispineStandIn() : base("Vidispine") { } }

    public class VidispineTests
    {
        /// <summary>The core services the storage and converter ask the service factory for.</summary>
        class Core : IInterceptor, IServiceFactory
        {
            public IMediaStorage Storage;
            public MediaContent Stored;
            public DbMediaContentReference Reference;
            public void Intercept(IInvocation invocation)
            {
                switch (invocation.Method.Name)
                {
                    case "GetMediaStorage": invocation.ReturnValue = Storage; break;
                    case "UpdateStoredContent": Stored = (MediaContent)invocation.Arguments[0]; break;
                    case "GetDbMediaContentReference": invocation.ReturnValue = Reference; break;
                    case "get_OriginalFormat": invocation.ReturnValue = new OriginalFormat(); break;
                    case "LookupExtensions": invocation.ReturnValue = new System.Collections.Generic.List<string>(); break;
                }
            }
            public T GetService<T>() where T : IService => (T)new ProxyGenerator().CreateInterfaceProxyWithoutTarget(typeof(T), this);
        }

        /// <summary>The storage's server connection, so slow that it asks for an import's job only once the job has finished.</summary>
        class LatePoll : IInterceptor
        {
            public void Intercept(IInvocation invocation)
            {
                invocation.Proceed();
                var job = invocation.Method.Name == "Post" ? invocation.ReturnValue as JobDocument : null;
                while (job?.JobId != null && ((IApiHelper)invocation.InvocationTarget).Get<JobDocument>("job/" + job.JobId).JobState == JobState.Pending)
                    Thread.Sleep(100);
            }
        }

        /// <summary>The stand-in with the shape tags the imports transcode to and a storage: the settings of a storage type on it.</summary>
        internal static VidispineConfig Server(VidispineStandIn standIn)
        {
            var config = new VidispineConfig { BaseUrl = standIn.BaseUrl, Username = "admin", Password = "secret", ImportTag = "quasaro_mp4,quasaro_webm" };
            var api = new ApiHelper(config);
            api.Put("shape-tag/quasaro_mp4", null, new TranscodePresetDocument { Name = "quasaro_mp4", Format = "mp4" });
            api.Put("shape-tag/quasaro_webm", null, new TranscodePresetDocument { Name = "quasaro_webm", Format = "webm" });
            config.StorageId = api.Post<StorageDocument>("storage", null, new StorageDocument { Type = "LOCAL", Capacity = 1L << 30 }, "application/json").Id;
            return config;
        }

        static MediaContent ConvertWhenReady(VidispineConverter converter, DbMediaContentReference reference, MediaFormatBase format)
        {
            for (var i = 0; ; i++)
            {
                try { return converter.Convert(reference, format, null, null); }
                catch (TemporaryConversionException e) when (i < 120)
                {
                    Assert.NotNull(e.TemporaryContent);
                    Thread.Sleep(250);
                }
            }
        }

        [Fact]
        public void Video_StoredTranscodedToWebFormatAndPoster_ReadBack()
        {
            var clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10 -t 3 -c:v mpeg4 \"{clip}\"") { UseShellExecute = false }).WaitForExit();
            using (var standIn = new VidispineStandIn())
            {
                var config = Server(standIn);

                var core = new Core();
                var storage = new VidispineMediaStorage();
                storage.Load(new CorePluginInfoConfig(7, typeof(VidispineMediaStorage).FullName, 1, config.ToJson()));
                storage.Init(core);
                core.Storage = storage;
                var content = new ExternalMediaContent { MediaContentReferenceId = "r1", Name = "clip.mp4", ContentType = "video/mp4", RedirectUrl = new Uri(clip).AbsoluteUri };

                storage.StoreMedia(content);

                Assert.Same(content, core.Stored);
                Assert.Equal(7, content.MediaStorageTypeId);
                var metadata = storage.ReadMetadata(content);
                Assert.Equal(64, metadata.Single(m => m.Name == "ImageWidth").Value);
                Assert.Equal(3m, metadata.Single(m => m.Name == "Duration").Value);
                var original = new MemoryStream();
                storage.ApiHelper.Download(StorageData.Parse(content.MediaStorageValue).Id).CopyTo(original);
                Assert.Equal(File.ReadAllBytes(clip), original.ToArray());

                var converter = new VidispineConverter();
                converter.Init(core);
                var reference = new DbMediaContentReference { MediaContentReferenceId = "r1", Name = "clip.mp4", ContentType = "video/mp4", MediaStorageTypeId = 7, MediaStorageValue = content.MediaStorageValue };
                var webm = (VidispineMediaContent)ConvertWhenReady(converter, reference, new WebMediaFormat { Effects = { new ChangeOutputFormatEffect("video/webm") } });
                var poster = (BinaryHttpMediaContent)ConvertWhenReady(converter, reference, new ThumbnailFormat { MediaFormatOutputType = MediaFormatOutputTypes.Jpeg });

                Assert.Equal("video/webm", webm.ContentType);
                Assert.Equal("clip.webm", webm.Name);
                var bytes = new WebClient().DownloadData(webm.RedirectUrl);
                Assert.Equal(new byte[] { 0x1A, 0x45, 0xDF, 0xA3 }, bytes.Take(4).ToArray());
                Assert.Equal("image/jpeg", poster.ContentType);
                using (var image = new System.Drawing.Bitmap(poster.ContentSource.GetStream()))
                    Assert.Equal(64, image.Width);

                // a sound-only clip, imported from its URI and uploaded, by a storage that asks for each import job
                // only once the job has finished: both are stored, and the first one's metadata is read
                var sound = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
                Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i sine -t 2 \"{sound}\"") { UseShellExecute = false }).WaitForExit();
                storage.ApiHelper = new ProxyGenerator().CreateInterfaceProxyWithTarget(storage.ApiHelper, new LatePoll());
                var imported = new ExternalMediaContent { MediaContentReferenceId = "r2", Name = "sound.mp4", ContentType = "video/mp4", RedirectUrl = new Uri(sound).AbsoluteUri };
                storage.StoreMedia(imported);
                Assert.Same(imported, core.Stored);
                Assert.Contains(storage.ReadMetadata(imported), m => m.Name == "audioBitrate");
                CoreConfigurationSection.Instance.UploadFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName;
                var uploads = new UploadWindows();
                IVObjectFactory.Container.Configure(x => x.For<IUpload>().Use(uploads));
                core.Reference = new DbMediaContentReference { MediaContentReferenceId = "r3", Name = "sound.mp4", ContentType = "video/mp4", MediaStorageValue = uploads.Create(new MemoryStream(File.ReadAllBytes(sound))).ToString() };
                var uploaded = new BinaryHttpMediaContent(core.Reference, null);
                storage.StoreMedia(uploaded);
                for (var i = 0; i < 120 && core.Stored != uploaded; i++)
                    Thread.Sleep(250);
                Assert.Same(uploaded, core.Stored);
                File.Delete(sound);
            }
            File.Delete(clip);
        }
    }
}
