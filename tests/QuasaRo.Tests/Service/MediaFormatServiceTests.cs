using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core.Common.Data;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaFormatService = QuasaRo.Core.Common.Services.IMediaFormatService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class MediaFormatServiceTests
    {
        readonly ServiceFixture _f;

        public MediaFormatServiceTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void IndexedFormatIsStoredOnceAndFoundBySettings()
        {
            var formats = _f.Service<IMediaFormatService>();

            var square = formats.GetIndexedFormat(IndexFormat.Square50);
            Assert.True(square.Id > 0);
            Assert.Equal(square.Id, formats.GetIndexedFormat(IndexFormat.Square50).Id);
            Assert.NotEqual(square.Id, formats.GetIndexedFormat(IndexFormat.Square75).Id);

            // a template with the same settings finds the stored row, with its effects read back
            var template = new ThumbnailFormat { MediaFormatOutputType = square.MediaFormatOutputType };
            template.Effects.Add(new ResizeEffect(50, 50, ResizeMode.ScaleToFill));
            var found = Assert.Single(formats.Find(new MediaFormatQuery { Filter = new MediaFormatFilter { Format = template } }));
            Assert.Equal(square.Id, found.Id);
            var resize = Assert.IsType<ResizeEffect>(Assert.IsType<ThumbnailFormat>(found).Effects.Single());
            Assert.Equal(50, resize.Width);

            Assert.True(formats.OriginalFormat.Id > 0);
            Assert.NotEqual(formats.OriginalFormat.Id, square.Id);
        }

        /// <summary>The video information generators ask Find(..).Single() for the poster and web-video formats.</summary>
        [Fact]
        public void VideoFormatsAreTheOneFoundForTheirTemplate()
        {
            var formats = _f.Service<IMediaFormatService>();
            var poster = new ThumbnailFormat { MediaFormatOutputType = MediaFormatOutputTypes.AutoNonAlpha };
            foreach (var template in new MediaFormatBase[] { poster, new VideoFormat { Effects = { new ChangeOutputFormatEffect("video/mp4") } } })
            {
                var found = Assert.Single(formats.Find(new MediaFormatQuery { Filter = { Format = template } }));
                Assert.Equal(found.Id, formats.FindFormats(new List<MediaFormatBase> { template.Clone() }).Single().Id);
                Assert.Equal(found.Id, Assert.Single(formats.Find(new MediaFormatQuery { Filter = { Format = template.Clone() } })).Id);
            }
        }

        [Fact]
        public void UserFormatIsStoredAndDeleted()
        {
            var formats = _f.Service<IMediaFormatService>();
            Assert.NotNull(formats.OriginalFormat); // stored on first use, as in a running installation
            var stored = formats.Store(new ImageFormat { Name = "Banner", Width = 640, Height = 200 });
            Assert.True(stored.Id > 0);

            // found again by its settings and name (the query the repository runs on the database)
            var example = new ImageFormat { Name = "Banner", Width = 640, Height = 200 };
            var found = Assert.Single(formats.Find(new MediaFormatQuery { Filter = new MediaFormatFilter { Format = example } }));
            Assert.Equal(stored.Id, found.Id);
            Assert.Equal(640, Assert.IsType<ImageFormat>(found).Width);

            formats.Delete(stored.Id);
            Assert.Empty(formats.Find(new MediaFormatQuery { Filter = new MediaFormatFilter { Format = example } }));
        }
    }
}
