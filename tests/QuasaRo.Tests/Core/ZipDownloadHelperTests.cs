using System.Collections.Generic;
using Castle.DynamicProxy;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.Platform;
using Xunit;

namespace QuasaRo.Tests.Core
{
    public class ZipDownloadHelperTests
    {
        /// <summary>
        /// Media content service that has binary content for every reference but "missing" and
        /// records the format each reference was asked in.
        /// </summary>
        private class ContentInterceptor : IInterceptor
        {
            public readonly List<int> RequestedFormats = new List<int>();

            public void Intercept(IInvocation invocation)
            {
                var reference = (DbMediaContentReference)invocation.Arguments[0];
                RequestedFormats.Add(reference.MediaFormatId);
                invocation.ReturnValue = reference.MediaContentReferenceId == "missing" ? null : new BinaryHttpMediaContent(reference, null);
            }
        }

        [Fact]
        public void ArchiveNames_UseThePrefixAndTheKey()
        {
            var key = ZipDownloadHelper.MakeZipKey();

            Assert.Equal("IVArchive_" + key + ".zip", ZipDownloadHelper.MakeZipArchiveName(key));
            Assert.NotEqual(key, ZipDownloadHelper.MakeZipKey());
        }

        [Fact]
        public void EnumerateContent_ListsTheBinaryContentInTheRequestedFormat_WithValidNames()
        {
            var interceptor = new ContentInterceptor();
            var service = new ProxyGenerator().CreateInterfaceProxyWithoutTarget<IMediaContentService>(interceptor);
            IVObjectFactory.Initialize(x => x.For<IMediaContentService>().Use(service));
            var references = new List<MediaContentReference>
            {
                new MediaContentReference { MediaContentReferenceId = "a", VersionId = 12, Name = "pho$to;.jpg", MediaFormatId = 1 },
                new MediaContentReference { MediaContentReferenceId = "missing", VersionId = 13, Name = "gone.jpg", MediaFormatId = 1 },
                new MediaContentReference { MediaContentReferenceId = "b", VersionId = 14, Name = "pho$to;.jpg", MediaFormatId = 2 },
            };
            var listed = new List<string>();

            ZipDownloadHelper.EnumerateContent(references, 7, (content, name) => listed.Add(name));

            Assert.Equal(new[] { "12_pho_to_.jpg", "14_pho_to_.jpg" }, listed);
            Assert.Equal(new[] { 7, 7, 7 }, interceptor.RequestedFormats);
        }
    }
}
