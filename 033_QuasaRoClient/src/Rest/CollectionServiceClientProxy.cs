/*
 * Client-side ICollectionService in which each member becomes one call to the inherited Post,
 * named with nameof of the interface member. Single arguments are sent as they are, while methods
 * with two arguments bundle them into an anonymous object.
 */
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using System.Collections.Generic;

namespace QuasaRo.Client.Rest
{
    class CollectionServiceClientProxy : ServiceClientProxyBase, ICollectionService
    {
        public CollectionServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil) : base(options, authUtil)
        {
        }

        public IList<Collection> GetAll()
        => Post<IList<Collection>>(nameof(ICollectionService.GetAll), null);

        public Collection GetById(int id)
        => Post<Collection>(nameof(ICollectionService.GetById), id);

        public void Delete(int id)
        => Post(nameof(ICollectionService.Delete), id);

        public Collection Save(Collection collection)
        => Post<Collection>(nameof(ICollectionService.Save), collection);

        /// <summary>
        /// The payload carries CollectionId and MediaItemIds as property names, and the int array
        /// is placed in it as given, with no check here for null or empty.
        /// </summary>
        public void AddItemsToCollection(int collectionId, int[] mediaItemIds)
        => Post(nameof(ICollectionService.AddItemsToCollection), new { CollectionId = collectionId, MediaItemIds = mediaItemIds });

        public void RemoveItemsFromCollection(int collectionId, int[] mediaItemIds)
        => Post(nameof(ICollectionService.RemoveItemsFromCollection), new { CollectionId = collectionId, MediaItemIds = mediaItemIds });
    }
}
