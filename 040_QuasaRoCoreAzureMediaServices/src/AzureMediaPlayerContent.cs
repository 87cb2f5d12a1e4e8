/*
 * Serves Azure Media Player settings, made of a manifest URL and a list of text tracks, as
 * camel-case JSON over HTTP for a stored media reference. The constructor either takes new player
 * data and writes its JSON into MediaStorageValue, or rebuilds the data from the JSON the
 * reference already holds. In both cases the resulting MediaPlayerData feeds a buffered JSON
 * response that is marked no-cache.
 */
using System.Collections.Generic;
using QuasaRo.Abstractions;
using QuasaRo.Common.Data;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Util;

namespace QuasaRo.Core.AzureMediaServices
{
    public class AzureMediaPlayerContent : BinaryHttpMediaContent, IAzureMediaServiceContent
    {
        public AzureMediaPlayerData MediaPlayerData { get; }

        private static readonly IJsonConverter JsonConverter = QuasaRo.Common.Serialization.JsonConverter.CamelCase;

        public AzureMediaPlayerContent(DbMediaContentReference reference, AzureMediaPlayerData data = null) : base(reference, null)
        {
            // When data is supplied it wins over whatever the reference holds, and its JSON
            // replaces MediaStorageValue.
            if (data != null)
            {
                MediaPlayerData = data;
                MediaStorageValue = JsonConverter.Serialize(data);
            }
            else
            {
                // Reads back with the same camel-case converter used for writing above, so stored
                // values round-trip.
                MediaPlayerData = JsonConverter.Deserialize<AzureMediaPlayerData>(reference.MediaStorageValue);
            }

            ContentSource = new BufferedJsonContentSource(MediaPlayerData, JsonConverter);
            CacheControl = "no-cache";
        }

    }

    public class AzureMediaPlayerData
    {
        public string ManifestUrl { get; set; }
        public List<AzureMediaPlayerTrack> Tracks { get; set; }
    }

    public class AzureMediaPlayerTrack
    {
        public string Kind { get; set; }
        public string Label { get; set; }
        public string Src { get; set; }
        public string Srclang { get; set; }
    }
}
