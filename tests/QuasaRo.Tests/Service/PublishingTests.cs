using System.Collections.Generic;
using System.Data.SqlClient;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaShareService = QuasaRo.Common.Services.IMediaShareService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class PublishingTests
    {
        readonly ServiceFixture _f;
        readonly DataAccessFixture _db;

        public PublishingTests(DataAccessFixture db) { _f = new ServiceFixture(db); _db = db; }

        /// <summary>
        /// A share handed out publishes its items under the share's publishing source, with the share's name in the
        /// publish details; handing it out again finds that publication and its details instead of adding new ones.
        /// </summary>
        [Fact]
        public void HandedOutShareIsPublishedOnceWithItsDetails()
        {
            // the file information generator, as an installation registers it (the seed data registers none)
            IVObjectFactory.GetInstance<ITypeRegistrationRepository>().Store(new DbTypeRegistration { Type = "QuasaRo.Core.Conversion.FileInformationGenerator,QuasaRo.Core.Conversion", Configuration = "" });
            CacheEventHub.Instance.Notify(this, CacheEventType.TypeRegistrationCreated);
            var item = _f.NewMediaItem("Handed out");
            var original = _f.Service<IMediaFormatService>().GetIndexedFormat(IndexFormat.Original);
            var shares = _f.Service<IMediaShareService>();
            var share = shares.Save(new MediaShare { Name = "For the site", MediaFormatId = original.Id, Items = new List<MediaItem> { new MediaItem { Id = item.Id } } });

            var first = Assert.Single(Assert.Single(shares.Get(share.Id, new MediaItemQuery { Populate = { PublishInfo = PublishInfo.Empty } }).Items).MediaConversions);
            var again = Assert.Single(Assert.Single(shares.Get(share.Id, new MediaItemQuery { Populate = { PublishInfo = PublishInfo.Empty } }).Items).MediaConversions);
            Assert.StartsWith("/publishedmedia/", first.Url);
            Assert.Equal(first.Url, again.Url);
            Assert.Equal(1, (int)_db.Scalar("SELECT COUNT(*) FROM PublishDetails WHERE PublishedMediaContentReferenceId = @id AND Data LIKE '%For the site%'",
                new SqlParameter("@id", first.Url.Split('/')[2])));
        }
    }
}
