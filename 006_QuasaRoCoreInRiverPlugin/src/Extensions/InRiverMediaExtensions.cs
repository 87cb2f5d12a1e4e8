using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.DataExchangePlugin.Util;
using QuasaRo.Core.InRiverPlugin.Models;
using QuasaRo.DataExchange.Common.Configuration;

namespace QuasaRo.Core.InRiverPlugin.Extensions
{
    public static class InRiverMediaExtensions
    {
        /// <summary>
        /// The thumbnail, or the original when the item has no thumbnail.
        /// </summary>
        public static Media GetThumbnailWithFallback(this InRiverMedia media)
        {
            return (Media)media?.Thumbnail ?? media?.OriginalMedia;
        }

        /// <summary>
        /// The value typed as the InRiver entity type names it (string, boolean, integer, array, cvl ...).
        /// </summary>
        public static object GetTypedValue(this Metadata metadata, string entityType)
        {
            return metadata.GetTypedValue((DataExchangeMemberTypes)Enum.Parse(typeof(DataExchangeMemberTypes), entityType, true));
        }
    }
}
