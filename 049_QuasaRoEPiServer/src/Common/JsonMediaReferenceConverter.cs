/*
 * Converts MediaReference values to and from JSON for Json.NET and registers itself with the
 * EPiServer service locator as a JsonConverter. Reading accepts either a JSON object or a string
 * that holds one. Writing emits the value's ToString result as a JSON string.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using EPiServer.ServiceLocation;

namespace QuasaRo.EPiServer.Common
{
    [ServiceConfiguration(typeof(JsonConverter))]
    public class JsonMediaReferenceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            return typeof(MediaReference).IsAssignableFrom(objectType);
        }

        public override object ReadJson(
            JsonReader reader,
            Type objectType,
            object existingValue,
            JsonSerializer serializer)
        {
            try
            {
                // A string token is parsed again as an object, and any other non-object token
                // fails the cast. That failure, like any parse error, ends in the catch and yields
                // null instead of an exception.
                var token = JToken.Load(reader);
                var item = token.Type == JTokenType.String
                    ? JObject.Parse((string)token)
                    : (JObject)token;


                return MediaReferenceBase.Parse<MediaReference>(item);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public override void WriteJson(
            JsonWriter writer,
            object value,
            JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }


    }
}
