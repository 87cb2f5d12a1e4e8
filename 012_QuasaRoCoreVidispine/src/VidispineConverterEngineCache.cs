/*
 * Keeps one VidispineConverterEngine per media storage type id for the life of the process, built
 * from that storage's ApiHelper. The media storage service is taken from the first caller's
 * factory and reused after that.
 */
using QuasaRo.Core.Common;
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Services;
using QuasaRo.Core.Vidispine.Storage;
using IMediaStorageService = QuasaRo.Core.Common.Services.IMediaStorageService;

using System.Collections.Concurrent;

namespace QuasaRo.Core.Vidispine {
    public static class VidispineConverterEngineCache {
        private static readonly ConcurrentDictionary<int, VidispineConverterEngine> ConverterEngines =
            new ConcurrentDictionary<int, VidispineConverterEngine>();

        private static IMediaStorageService _mediaStorageService;

        public static VidispineConverterEngine GetConverterEngine(int mediaStorageTypeId, IServiceFactory serviceFactory) {
            if (ConverterEngines.ContainsKey(mediaStorageTypeId)) {
                return ConverterEngines[mediaStorageTypeId];
            }

            if (_mediaStorageService == null) {
                _mediaStorageService = serviceFactory.GetService<IMediaStorageService>();
            }

            // Storage types that are not Vidispine storage yield null and are not cached, so each
            // later request for them asks the service again.
            VidispineMediaStorage myStorage = _mediaStorageService.GetMediaStorage(mediaStorageTypeId) as VidispineMediaStorage;
            if (myStorage == null) {
                return null;
            }

            var result = new VidispineConverterEngine(serviceFactory, myStorage.ApiHelper);
            // TryAdd keeps whichever engine was stored first, but this call still returns the
            // instance it just built.
            ConverterEngines.TryAdd(mediaStorageTypeId, result);
            return result;
        }
    }
}
