/*
 * Keeps a process-wide singleton that hands out one converter engine per media storage type id,
 * built from the storage returned by the storage service. Ids whose storage is not a
 * MediaServiceStorage are cached as null, so repeat lookups skip the service. The cache subscribes
 * to CacheEventHub when constructed. A storage added or changed event clears every entry, so the
 * next lookup builds engines with fresh storage.
 */
using System.Collections.Concurrent;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;

namespace QuasaRo.Core.AzureMediaServices
{
	public class MediaServicesConverterEngineCache
	{
		private readonly ConcurrentDictionary<int, MediaServicesConverterEngine> _converterEngines;
		private readonly IMediaStorageService _mediaStorageService;

		public static MediaServicesConverterEngineCache Instance { get; } = new MediaServicesConverterEngineCache();

		private MediaServicesConverterEngineCache()
		{
			_converterEngines = new ConcurrentDictionary<int, MediaServicesConverterEngine>();
			_mediaStorageService = IVObjectFactory.GetInstance<IMediaStorageService>();
			ReconnectToCacheEventHub();
		}

		public MediaServicesConverterEngine GetConverterEngine(int mediaStorageTypeId)
		{
			// Check and read are separate steps. Two threads may each build an engine; TryAdd
			// keeps the first stored, and the other caller returns the instance it built.
			if(_converterEngines.ContainsKey(mediaStorageTypeId))
			{
				return _converterEngines[mediaStorageTypeId];
			}

			MediaServiceStorage storage = _mediaStorageService.GetMediaStorage(mediaStorageTypeId) as MediaServiceStorage;
			if(storage == null)
			{
				_converterEngines.TryAdd(mediaStorageTypeId, null);
				return null;
			}

			var converterEngine = new MediaServicesConverterEngine(storage);
			_converterEngines.TryAdd(mediaStorageTypeId, converterEngine);
			return converterEngine;
		}

		public void ReconnectToCacheEventHub()
		{
			// Unsubscribing first ensures repeated calls leave one handler attached.
			CacheEventHub.Instance.Trigger -= CacheTriggered;
			CacheEventHub.Instance.Trigger += CacheTriggered;
		}

		public void TriggerReload()
		{
			_converterEngines.Clear();
		}

		private void CacheTriggered(object sender, CacheEventArgs e)
		{
			// All other event types leave the cached engines in place.
			switch(e.EventType)
			{
				case CacheEventType.StorageAdded:
				case CacheEventType.StorageChanged:
					TriggerReload();
					break;
			}
		}
	}
}
