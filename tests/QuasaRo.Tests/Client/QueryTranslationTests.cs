using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using QuasaRo.Client.Descriptors;
using QuasaRo.Client.Exceptions;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;
using Xunit;

namespace QuasaRo.Tests.Client
{
    public class QueryTranslationTests
    {
        [Fact]
        public void MediaItemQueryOperatorsBecomeTheFilterAndPopulateSentToFind()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => path.Contains("/PreparePopulateQuery")
                    ? (200, body)
                    : (200, "[{\"Id\":5,\"Name\":\"apple\"},{\"Id\":6,\"Name\":\"pear\"}]");
                var ids = new[] { 5, 6 };

                var items = api.CreateClient().Query<MediaItem>()
                    .Where(x => ids.Contains(x.Id) && x.VaultId == 2)
                    .Where(x => x.Categories.ContainsAll(new[] { 8 }))
                    .Include(x => x.Categories)
                    .Include(x => x.Metadata.Where(m => m.MetadataDefinitionId == 12 && m.IsDefinedInVault))
                    .SearchFor("cat")
                    .Where("MediaItemState:MetadataOrganized")
                    .InCollection(new[] { 3 }).InAgreement(7).InConsentUser(9)
                    .WithConsentUserAgreement(false).IsPublished(true).DisableHtml()
                    .UsedOn(new PublishDetailsData { GroupId = "g" })
                    .OrderByDescending(x => x.DateAdded).Skip(10).Take(20)
                    .Where(x => x.Name.StartsWith("a"))
                    .ToList();

                Assert.Equal("apple", Assert.Single(items).Name);
                var find = JObject.Parse(api.Requests.Last().Body);
                Assert.Equal("/apiv2/mediaservice/Find?v=V2", api.Requests.Last().Path);
                var filter = find["Filter"];
                Assert.Equal(new[] { 5, 6 }, filter["Id"].ToObject<int[]>());
                Assert.Equal(new[] { 2 }, filter["VaultId"].ToObject<int[]>());
                Assert.Equal(new[] { 8 }, filter["CategoryId"].ToObject<int[]>());
                Assert.Equal(new[] { 3 }, filter["CollectionId"].ToObject<int[]>());
                Assert.Equal(new[] { 7 }, filter["AgreementId"].ToObject<int[]>());
                Assert.Equal(new[] { 9 }, filter["ConsentUserId"].ToObject<int[]>());
                Assert.Equal("cat", (string)filter["SearchString"]);
                Assert.Equal(MediaItemStates.MetadataOrganized, filter["MediaItemState"].ToObject<MediaItemStates>());
                Assert.False((bool)filter["WithConsentUserAgreement"]);
                Assert.True((bool)filter["IsPublished"]);
                Assert.Equal(MediaItemSortOrders.DateAddedDecending, filter["SortOrder"].ToObject<MediaItemSortOrders>());
                Assert.Equal((10, 20), ((int)filter["Skip"], (int)filter["Take"]));
                var populate = find["Populate"];
                Assert.True((bool)populate["Categories"] && (bool)populate["DisableHtml"]);
                var metadataFilter = populate["Metadata"].Single()["Filter"];
                Assert.Equal((12, true), ((int)metadataFilter["MetadataDefinitionId"], (bool)metadataFilter["IsDefinedInVault"]));
                Assert.Contains("\"GroupId\":\"g\"", (string)populate["PublishInfo"]["PublishDetails"]);

                // a captured value may stand on the left of ==
                var vault = 2;
                api.CreateClient().Query<MediaItem>().Where(x => vault == x.VaultId).ToList();
                Assert.Equal(new[] { 2 }, JObject.Parse(api.Requests.Last().Body)["Filter"]["VaultId"].ToObject<int[]>());
            }
        }

        [Fact]
        public void ResizeAndCropBecomeEffectsOfTheRequestedFormatInCallOrder()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "[{\"Id\":5,\"MediaConversions\":[{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"http://media/t.jpg\"}]}]");

                var thumbnail = api.CreateClient().Load<Thumbnail>(5).Resize(200, 100, ResizeMode.ScaleToFill).Crop(1, 2, 30, 40).ApplyEffects(new Effect[] { new CropEffect(5, 6, 7, 8) }).SingleOrDefault();

                Assert.Equal("http://media/t.jpg", thumbnail.Url);
                var find = JObject.Parse(api.Requests.Last().Body);
                Assert.Equal(new[] { 5 }, find["Filter"]["Id"].ToObject<int[]>());
                var format = find["Populate"]["MediaFormats"].Single();
                Assert.StartsWith("QuasaRo.Common.Data.ThumbnailFormat,", (string)format["$type"]);
                var effects = format["Effects"].ToArray();
                Assert.Equal((200, 100, (int)ResizeMode.ScaleToFill), ((int)effects[0]["Width"], (int)effects[0]["Height"], (int)effects[0]["ResizeMode"]));
                Assert.Equal((1, 2, 30, 40), ((int)effects[1]["X"], (int)effects[1]["Y"], (int)effects[1]["Width"], (int)effects[1]["Height"]));
                Assert.Equal(5, (int)effects[2]["X"]);
            }
        }

        [Fact]
        public void ItemsWithTheirOwnEffectsShareEqualFormatsAndComeBackInReferenceOrder()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "[{\"Id\":6,\"MediaConversions\":[{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"a\"},{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"b\"}]}," +
                                                     "{\"Id\":5,\"MediaConversions\":[{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"c\"},{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"d\"}]}]");
                var crop = new List<Effect> { new CropEffect(1, 1, 9, 9) };
                var references = new List<MediaItemReference> { new MediaItemReference(5), new MediaItemReference(6, crop), new MediaItemReference(6) };

                var thumbnails = api.CreateClient().Query<Thumbnail>().SetItems(references).Resize(100).ToList();

                Assert.Equal(new[] { "c", "b", "a" }, thumbnails.Select(t => t.Url));
                var formats = JObject.Parse(api.Requests.Last().Body)["Populate"]["MediaFormats"].ToArray();
                Assert.Equal(2, formats.Length);
                Assert.Equal(new[] { "Crop", "Resize" }, formats[1]["Effects"].Select(e => ((string)e["$type"]).Split(',')[0].Split('.').Last().Replace("Effect", "")));
            }
        }

        [Fact]
        public void CachedMediaIsReusedUnlessTheQueryIgnoresTheClientCache()
        {
            using (var api = new FakeApi())
            {
                api.Handler = (path, body) => (200, "[{\"Id\":5,\"MediaConversions\":[{\"$type\":\"QuasaRo.Common.Data.Thumbnail, QuasaRo.Common\",\"Url\":\"u\"}]}]");
                var client = api.CreateClient(clientCache: true);

                client.Load<Thumbnail>(5).Resize(64).ToList();
                client.Load<Thumbnail>(5).Resize(64).ToList();
                Assert.Single(api.Requests, r => r.Path.Contains("/Find"));
                client.Load<Thumbnail>(5).Resize(64).IgnoreClientCache().ToList();
                Assert.Equal(2, api.Requests.Count(r => r.Path.Contains("/Find")));
            }
        }

        [Fact]
        public void QueriesTheServerCannotTakeAreRejected()
        {
            using (var api = new FakeApi())
            {
                var client = api.CreateClient();
                Assert.Throws<InvalidQueryException>(() => client.Query<MediaItem>().SearchFor("a").SearchFor("b").ToList());
                Assert.Throws<InvalidQueryException>(() => client.Query<MediaItem>().Where(x => x.Id == 5 && x.VaultId != 3).ToList());
                Assert.Empty(api.Requests);
            }
        }
    }
}
