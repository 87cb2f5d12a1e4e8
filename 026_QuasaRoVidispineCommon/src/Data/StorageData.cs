/*
 * Holds transfer bookkeeping for an item, such as ids, tag, job, upload retries, bytes moved and
 * last transfer time. It converts to and from JSON through the project's JsonConverter, aliased
 * because Newtonsoft.Json also defines that name.
 */
using System;
using Newtonsoft.Json;
using QuasaRo.Common.Serialization;
using JsonConverter = QuasaRo.Common.Serialization.JsonConverter;

namespace QuasaRo.Vidispine.Common.Data
{
    public class StorageData
    {
        [JsonProperty(PropertyName = "id")]
        public String Id { get; set; }

        [JsonProperty(PropertyName = "tag")]
        public String Tag { get; set; }

        [JsonProperty(PropertyName = "jobId")]
        public String JobId {get;set;}

        [JsonProperty(PropertyName = "parentItemId")]
        public String ParentItemId {get;set;}

        [JsonProperty("transferId")]
        public String TransferId{get;set;}

        [JsonProperty("uploadContentId")]
        public String UploadContentId { get; set; }

        /// <summary>
        /// Nullable, so an absent lastTransfer reads as null rather than a default date.
        /// </summary>
        [JsonProperty("lastTransfer")]
        public DateTime? LastTransfer { get; set; }

        [JsonProperty("transferedBytes")]
        public long TransferedBytes { get; set; }

        [JsonProperty("numberOfUploadRetries")]
        public Int32 NumberOfUploadRetries {get;set;}

        /// <summary>
        /// Returns null instead of throwing for null, blank, or any text that does not begin with
        /// an opening brace after trimming, so "abc" or "[1]" yield null; only object-like text
        /// reaches the deserializer.
        /// </summary>
        public static StorageData Parse(String data)
        {
          if (string.IsNullOrWhiteSpace(data))
          {
              return null;
          }

          if (data.Trim().StartsWith("{"))
          {
              return (StorageData)JsonConverter.Default.Deserialize(data, typeof(StorageData));
          }
          else
          {
              return null;
          }
        }

        public String ToJson()
        {
            return JsonConverter.Default.Serialize(this);
        }
    }

}
