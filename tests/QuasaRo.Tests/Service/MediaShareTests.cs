using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaShareService = QuasaRo.Common.Services.IMediaShareService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class MediaShareTests
    {
        readonly ServiceFixture _f;

        public MediaShareTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void ShareOfAnItemIsSavedFoundAndDeleted()
        {
            var item = _f.NewMediaItem("Shared");
            var thumb = _f.Service<IMediaFormatService>().GetIndexedFormat(IndexFormat.Square50);
            var shares = _f.Service<IMediaShareService>();
            Assert.Throws<System.ArgumentException>(() => shares.Save(new MediaShare { Name = "No format", Items = new List<MediaItem>() }));
            var share = shares.Save(new MediaShare { Name = "For the press", MediaFormatId = thumb.Id, Items = new List<MediaItem> { new MediaItem { Id = item.Id } } });

            Assert.Equal("For the press", Assert.Single(shares.FindShareByMediaItemId(item.Id)).Name);
            Assert.Equal(thumb.Id, Assert.Single(shares.GetShares(new[] { share.Id })).MediaFormatId);

            shares.Delete(share.Id);
            Assert.Empty(shares.FindShareByMediaItemId(item.Id));
        }
    }
}
