using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Text;
using Castle.DynamicProxy;
using Ionic.Zip;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Lib.Web;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Configuration;
using QuasaRo.Core.Windows;
using StructureMap;
using Xunit;

namespace QuasaRo.Tests.Platform
{
    /// <summary>
    /// The default platform provider as the serverPlatformService section starts it: its container
    /// hands out the disk upload and the zip download, working in the configured folders.
    /// </summary>
    public class WindowsPlatformTests : IDisposable
    {
        readonly string _root = Path.Combine(Path.GetTempPath(), "qr-win-" + Guid.NewGuid().ToString("N"));
        readonly Container _container = new Container();

        public WindowsPlatformTests()
        {
            CoreConfigurationSection.Instance.UploadFolder = Path.Combine(_root, "upload");
            CoreConfigurationSection.Instance.ZipArchiveFolder = Path.Combine(_root, "zip");
            var provider = new WindowsServerPlatformProvider();
            provider.Initialize(null, new NameValueCollection());
            provider.ConfigureDependencyContainer(_container);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        static MemoryStream Text(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s));

        [Fact]
        public void Upload_IsCreatedAppendedReadAndDeleted()
        {
            var upload = _container.GetInstance<IUpload>();

            var id = upload.Create(Text("first "));
            upload.Append(Text("second"), id);

            using (var source = upload.Read(id, "ref", null, MediaContentRequestFormat.Stream))
            using (var reader = new StreamReader(source.GetStream()))
            {
                Assert.Equal("first second", reader.ReadToEnd());
            }
            // a storage that takes the upload over (the video server's upload worker) marks it so; Mono on Linux keeps the marker
            Assert.Equal(StorageUploadHandleTypes.None, upload.GetStorageUploadHandleType(id));
            upload.SetStorageUploadHandleType(id, StorageUploadHandleTypes.HandledByAWorkerProcess);
            Assert.Equal(StorageUploadHandleTypes.All, upload.GetStorageUploadHandleType(id));
            Assert.False(upload.Exists(new UploadContentId("../" + id)));
            upload.Delete(id);
            Assert.False(upload.Exists(id));
            Assert.Throws<ApplicationException>(() => upload.Append(Text("x"), id));
        }

        class ContentInterceptor : IInterceptor
        {
            public void Intercept(IInvocation invocation)
            {
                var reference = (DbMediaContentReference)invocation.Arguments[0];
                invocation.ReturnValue = new BinaryHttpMediaContent(reference, new StreamedMediaContentSource(Text("content of " + reference.Name)));
            }
        }

        [Fact]
        public void ZipDownload_ArchivesTheContent_AndReadsItWholeOrByRange()
        {
            var service = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IMediaContentService>(new ContentInterceptor());
            IVObjectFactory.Initialize(x => x.For<IMediaContentService>().Use(service));
            var zipDownload = _container.GetInstance<IZipDownload>();

            var key = zipDownload.MakeArchive(new List<MediaContentReference>
            {
                new MediaContentReference { MediaContentReferenceId = "a", VersionId = 3, Name = "a.txt" },
                new MediaContentReference { MediaContentReferenceId = "b", VersionId = 4, Name = "b.txt" },
            }, 1);

            byte[] whole;
            using (var source = zipDownload.ReadArchive(key, Range.All))
            using (var ms = new MemoryStream())
            {
                source.GetStream().CopyTo(ms);
                whole = ms.ToArray();
            }
            using (var zip = ZipFile.Read(new MemoryStream(whole)))
            using (var entry = new MemoryStream())
            {
                Assert.Equal(new[] { "3_a.txt", "4_b.txt" }, new[] { zip[0].FileName, zip[1].FileName });
                zip["4_b.txt"].Extract(entry);
                Assert.Equal("content of b.txt", Encoding.UTF8.GetString(entry.ToArray()));
            }
            using (var source = zipDownload.ReadArchive(key, new Range(10, 5)))
            using (var ms = new MemoryStream())
            {
                source.GetStream().CopyTo(ms);
                Assert.Equal(whole.Skip(10).Take(5), ms.ToArray());
                Assert.Equal(whole.Length, source.TotalLength);
            }
            Assert.Throws<EndOfStreamException>(() => zipDownload.ReadArchive(key, new Range(whole.Length - 2, 5)));
        }
    }
}
