using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Analysers;
using QuasaRo.Core.Common.Conversion;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Storage;
using QuasaRo.Core.Lib.Collections.Specialized;

using System.Collections.Generic;

namespace QuasaRo.Core.Service
{
    /// <summary>
    /// Represents a unique instance in a specific application/web server.
    /// Stores all application instance related logic and data.
    /// </summary>
    public interface IApplicationInstanceCache
    {
        IList<CorePluginInfo<IMediaAnalyser>> ActiveMediaAnalysers { get; }

        IList<CorePluginInfo<IMediaConverterBase>> ActiveMediaConverters { get; }

        /// <summary>
        /// Unlike the other plugin lists, this is exposed as a concrete List.
        /// </summary>
        List<CorePluginInfo<IMediaStorage>> ActiveMediaStorages { get; }

        /// <summary>
        /// Maps between integer ids and registered types in both directions.
        /// </summary>
        BiDirectionalDictionary<int, System.Type> TypeRegistrations { get; }

        OriginalFormat OriginalFormat { get; }

        /// <summary>
        /// Reconnects this instance to the cache event hub so it keeps receiving cache events.
        /// </summary>
        void ReconnectToCacheEventHub();
    }
}
