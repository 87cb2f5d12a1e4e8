/*
 * Argument for an index-assets operation, read and written as JSON through Newtonsoft with
 * camelCase property names. The index is named either by the obsolete IndexId or by an IndexInfo.
 * Both are serialized, so a payload can carry either one.
 */
using System;
using Newtonsoft.Json;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class IndexAssetArgument
    {
        [JsonProperty("indexId")]
        [Obsolete("Use IndexInfo instead")]
        public int IndexId { get; set; }

        [JsonProperty("indexInfo")]
        public SearchIndexInfo IndexInfo { get; set; }

        [JsonProperty("assets")]
        public int[] Assets { get; set; }

        [JsonProperty("startId")]
        public int StartId { get; set; }
 
        [JsonProperty("lastActiveMediaItemId")]
        public int LastActiveMediaItemId { get; set; }

        public IndexAssetArgument()
        {

        }

        [Obsolete("Use IndexInfo instead")]
        public IndexAssetArgument(int indexId)
        {
            IndexId = indexId;
        }

        public IndexAssetArgument(int indexId, int version)
        {
            // The version given here goes into a new SearchIndexInfo whose third argument is null;
            // IndexId stays 0.
            IndexInfo = new SearchIndexInfo(indexId, version, null);
        }

        public IndexAssetArgument(SearchIndexInfo indexInfo)
        {
            IndexInfo = indexInfo;
        }

        public string ToJson()
        {
            return JsonConvert.SerializeObject(this);
        }

        /// <summary>
        /// The JSON literal null yields a null result rather than an empty argument.
        /// </summary>
        public static IndexAssetArgument Parse(string json)
        {
            return JsonConvert.DeserializeObject<IndexAssetArgument>(json);
        }
    }




}
