/*
 * Handles collection administration: reading, saving and deleting collections, and adding media
 * items to or removing them from a collection. Every public method first requires the
 * Administrator global role. Each then works through CollectionRepository and maps database
 * entities to Collection objects. Calls that change which items belong to a collection also queue
 * search index work through SearchService. That queueing happens only after the repository call
 * has returned without throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Service.Properties;

namespace QuasaRo.Core.Service
{
	internal class CollectionService : ServiceBase, ICollectionService
	{
		public CollectionService(IServiceContext serviceContext, QuasaRo.Common.Services.IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory) : base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		public virtual IList<Collection> GetAll()
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			return CollectionRepository.GetAll().Select(c => c.ToCollection()).ToList();
		}

		public virtual Collection GetById(int id)
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			// Returns null when the repository finds no collection with this id, because of the
			// null-conditional call.
			return CollectionRepository.GetById(id)?.ToCollection();
		}

		public virtual void Delete(int id)
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			CollectionRepository.Delete(id);
			// Queued only after the delete returns, so an exception from Delete skips the reindex.
			SearchService.QueueReindexAssetsInCollection(id);
		}

		public virtual Collection Save(Collection collection)
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			var dbCollection = new DbCollection(collection);
			// An Id of 0 marks a collection that is not yet stored, so it is created; any other Id
			// updates the existing row.
			if (dbCollection.Id == 0)
			{
				CollectionRepository.Create(dbCollection);
			}
			else
			{
				CollectionRepository.Update(dbCollection);
			}

			// Built from dbCollection after the repository call rather than from the input, so the
			// caller gets the entity as the repository left it.
			return dbCollection.ToCollection();
		}

		public virtual void AddItemsToCollection(int collectionId, int[] mediaItemIds)
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			if (mediaItemIds == null || mediaItemIds.Length == 0)
			{
				throw new ArgumentException(Resources.CollectionService_AddItemsToCollection_You_need_to_supply_at_least_one_media_Item_id_to_add_to_the_collection, nameof(mediaItemIds));
			}

			CollectionRepository.AddItemsToCollection(collectionId, mediaItemIds);
			SearchService.QueueIndexAssets(mediaItemIds, 4);
		}

		public virtual void RemoveItemsFromCollection(int collectionId, int[] mediaItemIds)
		{
			ThrowUnlessRole(GlobalRoles.Administrator, Resources.CollectionService_UserIsNotAuthorizedToAccessCollections);
			if (mediaItemIds == null || mediaItemIds.Length == 0)
			{
				throw new ArgumentException(Resources.CollectionService_RemoveItemsFromCollection_You_need_to_supply_at_least_one_media_Item_id_to_remove_from_the_collection, nameof(mediaItemIds));
			}

			CollectionRepository.RemoveItemsFromCollection(collectionId, mediaItemIds);
			SearchService.QueueIndexAssets(mediaItemIds, 5);
		}
	}
}
