using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Tests.DataAccess;
using Xunit;
using IMediaService = QuasaRo.Common.Services.IMediaService;
using IMetadataDefinitionService = QuasaRo.Common.Services.IMetadataDefinitionService;

namespace QuasaRo.Tests.Service
{
    [Collection("DataAccess")]
    public class MetadataAndCollectionTests
    {
        readonly ServiceFixture _f;

        public MetadataAndCollectionTests(DataAccessFixture db) { _f = new ServiceFixture(db); }

        [Fact]
        public void MetadataDefinitionIsSavedAndItsValueIsFoundOnTheItem()
        {
            var definitions = _f.Service<IMetadataDefinitionService>();
            var id = definitions.Save(new MetadataDefinition { Name = "Photographer", MetadataType = MetadataTypes.String, MetadataDefinitionType = MetadataDefinitionTypes.Custom });
            var definition = Assert.Single(definitions.Find(new MetadataDefinitionQuery { Filter = new MetadataDefinitionFilter { Id = new[] { id } } }));
            Assert.Equal("Photographer", definition.Name);

            var item = _f.NewMediaItem("Metadata");
            var media = _f.Service<IMediaService>();
            media.Save(new[] { new MediaItem { Id = item.Id, Metadata = new Metadata[] { new MetadataString(definition) { StringValue = "Ann" } }.ToList() } }, MediaServiceSaveOptions.Metadata);

            var query = new MediaItemQuery { Filter = new MediaItemFilter { Id = new[] { item.Id } } };
            query.Populate.Metadata.Add(new MetadataQuery { Filter = new MetadataFilter { MetadataDefinitionId = id } });
            var found = Assert.Single(media.Find(query));
            Assert.Equal("Ann", Assert.Single(found.Metadata, m => m.MetadataDefinitionId == id).Value);
            Assert.False(definitions.IsInUse(id)); // by no vault
        }

        [Fact]
        public void RenamingAnItemLeavesItUnorganized()
        {
            var item = _f.NewMediaItem("Renamed");
            _f.Service<IMediaService>().Save(new[] { new MediaItem { Id = item.Id, Name = "New name.txt" } }, MediaServiceSaveOptions.Default);

            var version = IVObjectFactory.GetInstance<IMediaVersionRepository>().Get(item.MediaVersion.Id, false);
            Assert.Equal("New name.txt", version.Name);
            Assert.False(version.State.HasFlag(MediaItemStates.MetadataOrganized)); // not marked ready for use
        }

        [Fact]
        public void CollectionHoldsItemsAndIsDeleted()
        {
            var collections = _f.Service<ICollectionService>();
            var item = _f.NewMediaItem("Collected");
            var collection = collections.Save(new Collection { Name = "Summer" });

            collections.AddItemsToCollection(collection.Id, new[] { item.Id });
            Assert.Equal(1, collections.GetById(collection.Id).NumberOfItems);
            var inCollection = new MediaItemQuery { Filter = new MediaItemFilter { Id = new[] { item.Id }, CollectionId = new[] { collection.Id } } };
            Assert.Single(_f.Service<IMediaService>().Find(inCollection));
            Assert.Throws<System.ArgumentException>(() => collections.RemoveItemsFromCollection(collection.Id, new int[0]));

            collections.RemoveItemsFromCollection(collection.Id, new[] { item.Id });
            Assert.Empty(_f.Service<IMediaService>().Find(inCollection));
            collections.Delete(collection.Id);
            Assert.DoesNotContain(collections.GetAll(), c => c.Id == collection.Id);
        }
    }
}
