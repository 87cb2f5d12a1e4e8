/*
 * Manages media shares and keeps the search index in step with them. Save validates and creates a
 * new share or overwrites an existing one, Delete removes one, and CleanUpDeletedShares runs a
 * repository cleanup. Each of these queues for reindexing the media item ids whose share
 * membership may have changed. Get loads a share, then fetches its items through MediaService with
 * a rewritten query. GetShares and FindShareByMediaItemId only read shares and convert them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Lib.Collections.Generic;
using QuasaRo.Common.Serialization;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.DataAccess.Entities;
using QuasaRo.Core.Service;
using IMediaShareService = QuasaRo.Core.Common.Services.IMediaShareService;

namespace QuasaRo.Core.Service
{
	internal class MediaShareService : ServiceBase, IInnerMediaShareService
	{
		public MediaShareService(IServiceContext serviceContext, IServiceFactory serviceFactory, IRepositoryFactory repositoryFactory)
			: base(serviceContext, serviceFactory, repositoryFactory)
		{
		}

		#region IMediaShareService Members

		public virtual MediaShare Save(MediaShare mediaShare)
		{
			if (mediaShare == null)
			{
				throw new ArgumentNullException("mediaShare");
			}

			DbMediaShare dbMediaShare;

			// Collects every media item id whose share membership may have changed; after the
			// create or update branch it is passed in one call to SearchService.QueueIndexAssets.
			UniqueList<int> updatedMediaItems = new UniqueList<int>(true);
			// A null Id means a new share. Format and name are checked only in this branch, so an
			// update with an empty name is not rejected here.
			if (mediaShare.Id == null)
			{
				// Create new share
				if (mediaShare.MediaFormatId <= 0)
				{
					throw new ArgumentException("You need to supply a media format that the MediaShare should use.");
				}

				if (String.IsNullOrEmpty(mediaShare.Name))
				{
					throw new ArgumentException("You have to supply a name for the MediaShare.");
				}

				// Set before the DbMediaShare is built, so the creator is part of what gets
				// stored.
				mediaShare.CreatedBy = CurrentUser.Username;

				dbMediaShare = new DbMediaShare(mediaShare);
				var createdIds = MediaShareRepository.Create(dbMediaShare);
				// The repository returns the ids of items added with the new share; they are the
				// ones that need reindexing.
				updatedMediaItems.AddRange(createdIds);
			}
			else
			{
				//Add the updated items to the list of updated media items
				updatedMediaItems.AddRange(mediaShare.Items.Select(i => i.Id));

				//Add old mediaitems before update
				var oldShare = MediaShareRepository.Get(mediaShare.Id);
				// Ids come from both the incoming and the stored share. For example, old items
				// {1,2} and new items {2,3} both feed in, so item 1, which left the share, is
				// reindexed as well.
				updatedMediaItems.AddRange(oldShare.Items.Select(i => i.MediaItemId));

				dbMediaShare = new DbMediaShare(mediaShare);
				MediaShareRepository.Update(dbMediaShare);
			}

			SearchService.QueueIndexAssets(updatedMediaItems, 3);

			// On update this is built from the caller's input, not reloaded from the repository.
			return dbMediaShare.ToMediaShare();
		}

		public virtual MediaShare Get(string id, MediaItemQuery query)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}

			//get MediaShare
			DbMediaShare dbMediaShare = MediaShareRepository.Get(id);
			// An unknown id yields null rather than an exception.
			if (dbMediaShare == null)
			{
				return null;
			}

			// An empty share returns at once, so MediaService is never queried with an empty id
			// filter.
			if (dbMediaShare.Items.Count == 0)
			{
				return dbMediaShare.ToMediaShare();
			}

			if (query == null)
			{
				query = new MediaItemQuery();
			}

			//Make sure that the media format for the media share is fetched
			query.Populate.MediaFormats.Insert(0, new MediaFormatBase { Id = dbMediaShare.MediaFormatId });

			// Replaces any id filter the caller set, so only the share's own items are returned.
			query.Filter.Id = dbMediaShare.Items.Select(i => i.MediaItemId).ToArray();

			IUserPublishDetailsData publishDetailsData = null;
			// Caller-supplied publish details are parsed only to carry over Url and GroupId.
			// Malformed JSON is swallowed, which leaves both null.
			if (!string.IsNullOrWhiteSpace(query.Populate.PublishInfo?.PublishDetails))
			{
				try
				{
					publishDetailsData =
						JsonConverter.Default.Deserialize<PublishDetailsData>(query.Populate.PublishInfo.PublishDetails);
				}
				catch (Exception)
				{
					// ignored
				}
			}

			// The caller's PublishInfo is always replaced. The text is the share name and the user
			// is the current user.
			query.Populate.PublishInfo = new PublishInfo("QuasaRo_MediaShare",
				new PublishDetailsData
				{
					Text = dbMediaShare.Name,
					Url = publishDetailsData?.Url,
					User = IvSecurity.CurrentUser.Username,
					GroupId = publishDetailsData?.GroupId
				});

			var items = MediaService.Find(query);

			var mediaShare = dbMediaShare.ToMediaShare();

			mediaShare.Items = items;

			return mediaShare;
		}

		public virtual IEnumerable<MediaShare> GetShares(IList<string> id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}

			if (id.Count == 0)
			{
				throw new ArgumentException("You need to supply at least one share id");
			}

			// Select is deferred, so conversion happens only when the caller enumerates the
			// result.
			return MediaShareRepository.Get(id)
									   .Select(dbms => dbms.ToMediaShare());
		}

		public virtual IEnumerable<MediaShare> FindShareByMediaItemId(int mediaItemId)
		{
			// Only zero is rejected up front. An id that matches no media item returns null, not
			// an empty sequence.
			if (mediaItemId == 0)
			{
				throw new ArgumentNullException("mediaItemId");
			}

			var item = MediaItemRepository.Find(new FindDbMediaItemQuery { MediaItemId = new[] { mediaItemId }, PopulateShared = true }).FirstOrDefault();
			if (item == null)
			{
				return null;
			}

			// PopulateShared on the query above is what fills MediaShareItems with the shares
			// holding this item.
			var mediaShareIds = item.MediaShareItems.Select(mi => mi.MediaShareId).ToList();

			return MediaShareRepository.Get(mediaShareIds).Select(dbms => dbms.ToMediaShare());
		}

		public virtual void Delete(string shareId)
		{
			if (string.IsNullOrEmpty(shareId))
			{
				throw new ArgumentNullException("shareId");
			}

			// Loaded before deleting so that its item ids are still available for reindexing
			// afterwards. A missing share is ignored silently.
			var dbMediaShare = MediaShareRepository.Get(shareId);
			if (dbMediaShare == null)
			{
				return;
			}

			MediaShareRepository.Delete(shareId);

			//Queue updated media items for indexing
			if (dbMediaShare.Items?.Any() == true)
			{
				var mediaShareItems = dbMediaShare.Items.Select(i => i.MediaItemId).ToList();
				SearchService.QueueIndexAssets(mediaShareItems, 3);
			}
		}

		public virtual void CleanUpDeletedShares()
		{
			// The result is treated as a collection of media item ids to reindex. Nothing is
			// queued when it is empty.
			var deletedMediaShareItemResult = MediaShareRepository.CleanupShares();

			if (deletedMediaShareItemResult.Any())
			{
				//Update the search index
				SearchService.QueueIndexAssets(deletedMediaShareItemResult, 3);
			}
		}

		#endregion
	}
}
