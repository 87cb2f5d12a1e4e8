/*
 * Lantavan Play connection and storage settings, round-tripped through the camel-case JSON
 * converter. ToJson therefore writes names such as serviceUrl.
 */
using QuasaRo.Common.Serialization;

namespace QuasaRo.Core.Lantavan.Play
{
	public class LantavanPlayConfiguration
	{
		public string ServiceUrl { get; set; }
		public string ClientId { get; set; }
		public string ClientSecret { get; set; }
		public string StorageKey { get; set; }
		public string StorageAccountName { get; set; }
		public string StreamingEndpointHostname { get; set; }

		public static LantavanPlayConfiguration Parse(string json)
		{
			return JsonConverter.CamelCase.Deserialize<LantavanPlayConfiguration>(json);
		}

		public string ToJson()
		{
			return JsonConverter.CamelCase.Serialize(this);
		}
	}
}
