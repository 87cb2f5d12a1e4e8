/*
 * JSON content that lists player sources. It is built either from new LantavanPlayData, which is
 * also serialized into MediaStorageValue, or from a reference whose stored value is deserialized
 * back. In both cases the data is served as a buffered camel-case JSON body marked no-cache.
 */
using QuasaRo.Common.Html;
using QuasaRo.Common.Serialization;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayContent : BinaryHttpMediaContent, ILantavanPlayContent
	{
		private static readonly IJsonConverter JsonConverter = global::QuasaRo.Common.Serialization.JsonConverter.CamelCase;

		public LantavanPlayData MediaPlayerData { get; }

		public LantavanPlayContent(DbMediaContentReference reference, LantavanPlayData data = null)
			: base(reference, null)
		{
			if (data != null)
			{
				this.MediaPlayerData = data;
					this.MediaStorageValue = JsonConverter.Serialize(data);
			}
			else
			{
				this.MediaPlayerData = JsonConverter.Deserialize<LantavanPlayData>(reference.MediaStorageValue);
			}
			this.ContentSource = new BufferedJsonContentSource(MediaPlayerData, JsonConverter);
			this.CacheControl = "no-cache";
		}
	}
}
