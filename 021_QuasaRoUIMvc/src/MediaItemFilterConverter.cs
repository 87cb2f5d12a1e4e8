using System;
using QuasaRo.Common.Data.Query;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// Reads a media item filter as the server's <see cref="MediaItemFilter"/> whatever "$type" the
    /// client named (the SDK sends its own subclass, which the server does not load).
    /// </summary>
    public class MediaItemFilterConverter : JsonConverter
    {
        public override bool CanWrite => false;

        public override bool CanConvert(Type objectType)
        {
            return typeof(MediaItemFilter).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            if (reader.TokenType == JsonToken.Null)
            {
                return null;
            }
            var json = JObject.Load(reader);
            json.Remove("$type");
            var filter = new MediaItemFilter();
            using (var jsonReader = json.CreateReader())
            {
                serializer.Populate(jsonReader, filter);
            }
            return filter;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }
    }
}
