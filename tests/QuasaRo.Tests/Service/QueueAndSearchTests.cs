using System;
using Microsoft.OData.ModelBuilder;
using Microsoft.OData.UriParser;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Search;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Search.Azure;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Tests.DataAccess;
using QuasaRo.Tests.Plugins;
using Xunit;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class QueueAndSearchTests : IClassFixture<SearchServiceStandIn>
    {
        readonly ServiceFixture _f;
        readonly SearchServiceStandIn _search;

        public QueueAndSearchTests(DataAccessFixture db, SearchServiceStandIn search) { _f = new ServiceFixture(db); _search = search; }

        [Fact]
        public void QueuedOperationIsListedRetriedAndDeleted()
        {
            var queue = IVObjectFactory.GetInstance<IQueuedOperationRepository>();
            var id = queue.Create(QueuedOperations.EnsureAssetConversions, new EnsureAssetConversionArgument { Assets = new int[0] }, DateTime.UtcNow);
            var operations = _f.Service<IQueuedOperationService>();

            // the OData query the REST API hands on
            var model = new ODataConventionModelBuilder();
            model.EntitySet<QueuedOperation>("queuedoperations");
            model.EnableLowerCamelCase();
            var page = operations.Query(new ODataUriParser(model.GetEdmModel(), new System.Uri("queuedoperations?$filter=id eq " + id, UriKind.Relative))).Result;
            Assert.Equal(QueuedOperations.EnsureAssetConversions, Assert.Single(page.Value).Operation);

            operations.RetryAsync(id).Wait();
            Assert.Null(queue.GetById(id).Started);
            operations.DeleteAsync(id).Wait();
            Assert.Null(queue.GetById(id));
        }

        /// <summary>
        /// The web host's search engine (the search index service, here its stand-in) with an
        /// active index: an item indexed by the search service is found by the asset search.
        /// </summary>
        [Fact]
        public void IndexedItemIsFoundByTheAssetSearch()
        {
            var item = _f.NewMediaItem("Harbour");
            var engine = new AzureSearchEngine { ConnectionString = "service=" + _search.BaseUrl + ";index=assets;apikey=key" };
            var settings = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            var index = new SearchIndexInfo(1, AzureSearchEngine.CurrentVersion);
            engine.EnsureIndexExists(index);
            IVObjectFactory.Container.Configure(x => x.For<IAssetSearchEngine>().Use(engine));
            settings.SearchIndexStatus = new SearchIndexStatus { ActiveIndex = index };
            try
            {
                _f.Service<ISearchService>().IndexAssets(new[] { item.Id });

                var assets = _f.Service<IAssetService>();
                Assert.True(assets.SearchEnabled());
                var found = assets.SearchAsync(new AssetsSearchRequest { Search = "Harbour", Count = true }).Result;
                Assert.Equal(item.Id, Assert.Single(found.Value).Id);
            }
            finally
            {
                settings.SearchIndexStatus = new SearchIndexStatus();
                IVObjectFactory.Container.EjectAllInstancesOf<IAssetSearchEngine>();
            }
        }
    }
}
