using System;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// Reads a <see cref="PublishInfo"/> whose PublishDetails comes either as the JSON string the
    /// type holds or as the details object itself (which is then kept as its JSON text).
    /// </summary>
    public class PublishInfoConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return objectType == typeof(PublishInfo);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            var details = json.GetValue(nameof(PublishInfo.PublishDetails), StringComparison.OrdinalIgnoreCase);
            return new PublishInfo
            {
                PublishIdentifier = (string)json.GetValue(nameof(PublishInfo.PublishIdentifier), StringComparison.OrdinalIgnoreCase),
                PublishDetails = details == null || details.Type == JTokenType.Null
                    ? null
                    : details.Type == JTokenType.String ? (string)details : details.ToString(Formatting.None)
            };
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
