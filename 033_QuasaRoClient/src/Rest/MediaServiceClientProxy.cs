/*
 * A client for the media service that sends each operation as a POST named after its method. A
 * single value is passed as it is, and several values are wrapped in an anonymous object. Find is
 * the only call that changes its argument before sending: it fills in a media base address from
 * the options when the query has none.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Common.Services;
using QuasaRo.Client.Authentication;
using QuasaRo.Client.Configuration;

namespace QuasaRo.Client.Rest
{
	internal class MediaServiceClientProxy : ServiceClientProxyBase, IMediaService
	{
		private readonly QuasaRoClientOptions _options;

		public MediaServiceClientProxy(QuasaRoClientOptions options, IAuthTokenUtil authUtil)
			: base(options, authUtil)
		{
			_options = options;
		}

		public List<MediaItem> Find(MediaItemQuery query)
		{
			PopulateMediaBaseUrlFromConfiguration(query);
			return Post<List<MediaItem>>("Find", query);
		}

		public void Save(IList<MediaItem> mediaItems, MediaServiceSaveOptions saveOptions)
		{
			Post("Save", new { mediaItems, saveOptions });
		}

		public void DeleteMediaItem(int mediaItemId)
		{
			Post("DeleteMediaItem", mediaItemId);
		}

		public MediaItemPopulationQuery PreparePopulateQuery(MediaItemPopulationQuery q)
		{
			return Post<MediaItemPopulationQuery>("PreparePopulateQuery", q);
		}

		public void EnsurePublishingSource(string publishingSourceIdentifier)
		{
			Post("EnsurePublishingSource", publishingSourceIdentifier);
		}

		public void DeleteMediaItems(List<int> mediaItemIds)
		{
			Post("DeleteMediaItems", mediaItemIds);
		}

		public void QueueForCleanup(int id)
		{
			Post("QueueForCleanup", id);
		}

		public IList<MediaItem> GetDeletedMedia(int skip, int take)
		{
			return Post<IList<MediaItem>>("GetDeletedMedia", new { skip, take });
		}

		public void UndeleteMedia(int id)
		{
			Post("UndeleteMedia", id);
		}

		private void PopulateMediaBaseUrlFromConfiguration(MediaItemQuery mediaItemQuery)
		{
			if (mediaItemQuery == null || mediaItemQuery.MediaUrlBase != null)
				return;
			if (_options == null)
				return;

			// An explicit MediaUrlBase in the query is kept. Otherwise, a query that requests any
			// publish info takes the published base address, falling back to the default base when
			// that setting is null. A query with PublishInfo.Empty takes the default base
			// directly.
			mediaItemQuery.MediaUrlBase = 
				(mediaItemQuery.Populate.PublishInfo != PublishInfo.Empty ? _options.DefaultPublishedMediaUrlBase : null) ?? 
				_options.DefaultMediaUrlBase;
		}
	}
}
