using System.Collections.Generic;
using System.IO;
using System.Linq;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Data;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaContentService = QuasaRo.Core.Common.Services.IMediaContentService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class MediaInformationTests
    {
        readonly ServiceFixture _f;

        public MediaInformationTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        /// <summary>
        /// A JPEG's original media information (an Image) comes from the generators a new database registers (no test adds one).
        /// </summary>
        [Fact]
        public void FoundJpeg_HasImageInformation()
        {
            var vaultId = _f.NewMediaItem("photos").VaultId;   // the upload folder and disk storage
            var content = _f.Service<IMediaContentService>();
            var uploads = IVObjectFactory.GetInstance<IUpload>();
            MediaItem item;
            using (var bitmap = new System.Drawing.Bitmap(200, 100))
            using (var jpeg = new MemoryStream())
            {
                bitmap.Save(jpeg, System.Drawing.Imaging.ImageFormat.Jpeg);
                item = content.StoreContentInVault(_f.Service<IUploadService>().UploadFileContent(new MemoryStream(jpeg.ToArray()), null), "photo.jpg", "image/jpeg", vaultId);
            }
            var original = content.GetOriginalMediaContentReference(item.MediaVersion.Id);
            var id = new UploadContentId(original.MediaStorageValue);
            content.AnalyzeAndUpdateUploadedMedia(original, uploads, id, new BinaryHttpMediaContent { Name = original.Name, ContentType = original.ContentType });
            using (var source = uploads.Read(id, original.MediaContentReferenceId, null, MediaContentRequestFormat.All))
            {
                content.StoreContent(original, new BinaryHttpMediaContent(original, source));
            }

            var query = new MediaItemQuery { Filter = new MediaItemFilter { Id = new List<int> { item.Id } }, IgnoreClientCache = true };
            query.Populate.MediaFormats.Add(_f.Service<IMediaFormatService>().OriginalFormat);
            var media = _f.Service<IMediaService>().Find(query).Single().MediaConversions.Single();

            Assert.IsType<Image>(media);
            Assert.Equal("image/jpeg", media.ContentType);
        }
    }
}
