using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Search.Azure;
using QuasaRo.Tests.Services;
using Xunit;

namespace QuasaRo.Tests.Plugins
{
    public sealed class SearchServiceStandIn : StandIn { public SearchServiceStandIn() : base("SearchService") { } }

    public class AzureSearchEngineTests : IClassFixture<SearchServiceStandIn>
    {
        readonly AzureSearchEngine _engine;

        public AzureSearchEngineTests(SearchServiceStandIn standIn)
        {
            _engine = new AzureSearchEngine { ConnectionString = "service=" + standIn.BaseUrl + ";index=assets;apikey=key" };
        }

        static IIndexableAsset Asset(int id, string name, int vaultId) => new IndexableAsset
        {
            Id = id, VersionId = id, Name = name, VaultId = vaultId, Modified = new DateTime(2024, 1, id), ContentType = "image/jpeg",
            CategoryId = new[] { 5 }, SuggestionData = new[] { name },
            Metadata = new IIndexableMetadata[] { new IndexableMetadata { DefinitionId = 7, Value = "Harbour " + name, NormalizedValue = "harbour " + name.ToLower() } }
        };

        [Fact]
        public void AssetsAreIndexedFoundSuggestedAndRemoved()
        {
            var index = new SearchIndexInfo(1, AzureSearchEngine.CurrentVersion);
            _engine.EnsureIndexExists(index);
            var indexed = _engine.IndexAssets(index, new List<IIndexableAsset> { Asset(1, "Red boat", 3), Asset(2, "Blue car", 4), Asset(3, "Blue boat", 4) });
            Assert.All(indexed.Documents, d => Assert.True(d.Success));

            Assert.Equal(new[] { 1, 3 }, _engine.Search(index, new AssetsSearchRequest { Search = "boat" }).Value.Select(a => a.Id).OrderBy(i => i));
            var blueCars = _engine.Search(index, new AssetsSearchRequest { Search = "blue -boat", SearchMode = AssetSearchModes.Any });
            Assert.Equal(2, blueCars.Value.Single().Id); // "-boat" is required to hold, not or'ed with "blue"
            var inVault = _engine.Search(index, new AssetsSearchRequest { Filter = "vaultId eq 4 and metadata/any(m: m/definitionId eq 7)", Count = true, Select = "id,name" });
            Assert.Equal(2, inVault.Count);
            Assert.Equal("Blue", _engine.Search(index, new AssetsSearchRequest { Search = "blu", QueryType = AssetSearchQueryTypes.Wildcard, Top = 1 }).Value.Single().Name.Split(' ')[0]);
            var suggestions = _engine.SuggestAsync(index, new AssetsSearchRequest { Search = "bo", Select = "suggestionData", Top = 10 }).Result;
            Assert.Equal(new[] { "Blue boat", "Red boat" }, suggestions.Value.Select(s => s.SearchText).OrderBy(s => s));

            _engine.DeleteAssetsInVault(index, 4);

            Assert.Equal(1, _engine.GetStatisticsAsync(index).Result.DocumentCount);
            Assert.Equal(new[] { 1 }, _engine.ListIndexes(AzureSearchEngine.CurrentVersion).Select(i => i.Id));
            _engine.DeleteIndex(index);
            Assert.False(_engine.IndexExists(index));
        }
    }
}
