/*
 * Process-wide singleton that maps media storage type ids to converter engines, built lazily from
 * the media storage service. Ids whose storage is not a LantavanPlayStorage are cached as null, so
 * repeat lookups skip the service. The whole map is cleared when the cache event hub reports a
 * media storage or video service tier change, and later lookups rebuild it.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using System.Collections.Concurrent;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayConverterEngineCache
	{
		public static LantavanPlayConverterEngineCache Instance { get; } = new LantavanPlayConverterEngineCache();
		private readonly ConcurrentDictionary<int, LantavanPlayConverterEngine> _converterEngines;
		private readonly IMediaStorageService _mediaStorageService;

		private LantavanPlayConverterEngineCache()
		{
			_converterEngines = new ConcurrentDictionary<int, LantavanPlayConverterEngine>();
			_mediaStorageService = IVObjectFactory.GetInstance<IMediaStorageService>();

			ReconnectToCacheEventHub();
		}

		public LantavanPlayConverterEngine GetConverterEngine(int mediaStorageTypeId)
		{
			if (_converterEngines.ContainsKey(mediaStorageTypeId))
			{
				return _converterEngines[mediaStorageTypeId];
			}

			if (!(_mediaStorageService.GetMediaStorage(mediaStorageTypeId) is LantavanPlayStorage storage))
			{
				// Caching null means a storage that changes type is picked up only after a reload
				// clears the map.
				_converterEngines.TryAdd(mediaStorageTypeId, null);
				return null;
			}

			var converterEngine = new LantavanPlayConverterEngine(storage);
			_converterEngines.TryAdd(mediaStorageTypeId, converterEngine);
			return converterEngine;
		}

		public void ReconnectToCacheEventHub()
		{
			// Removing the handler before adding it keeps a single subscription, however often
			// this is called.
			CacheEventHub.Instance.Trigger -= CacheTriggered;
			CacheEventHub.Instance.Trigger += CacheTriggered;
		}

		public void TriggerReload()
		{
			_converterEngines.Clear();
		}

		private void CacheTriggered(object sender, CacheEventArgs e)
		{
			switch (e.EventType)
			{
				case CacheEventType.MediaStorageChanged:
				case CacheEventType.VideoServiceTiersChanged:
					TriggerReload();
					break;
			}
		}
	}
}
