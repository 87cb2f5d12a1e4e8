/*
 * Converts single MediaReference values and MediaReferenceList<MediaReference> lists for Json.NET,
 * and is registered as a JsonConverter service. Reading accepts either a JSON object or array, or
 * a string token holding that JSON. Each element goes through MediaReferenceBase.Parse, and any
 * failure returns null. Writing emits the value's ToString() as a JSON string, so such values
 * reach ReadJson as string tokens.
 */
using System;
using System.IO;
using EPiServer.ServiceLocation;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.EPiServer.Common
{
    [ServiceConfiguration(typeof(JsonConverter))]
    public class JsonMediaReferenceConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType)
        {
            // The list type is checked first. Any other type passes only if it is assignable to
            // MediaReference.
            if (typeof(MediaReferenceList<MediaReference>).IsAssignableFrom(objectType)) return true;

            return typeof(MediaReference).IsAssignableFrom(objectType);
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            try
            {
                MediaReference mediaReference;
                // A value written as a string holds the JSON text of the reference or list.
                if (reader.TokenType == JsonToken.String)
                {
                    reader = new JsonTextReader(new StringReader((string)reader.Value));
                }
                // Types assignable to MediaReference expect one object. Anything else that gets
                // here is read as an array, and each element is parsed into a new list.
                if (typeof(MediaReference).IsAssignableFrom(objectType))
                {
                    var jobj = JObject.Load(reader);
                    mediaReference = MediaReferenceBase.Parse<MediaReference>(jobj);
                    return mediaReference;
                }

                var jarr = JArray.Load(reader);
                var list = new MediaReferenceList<MediaReference>();
                foreach (var token in jarr)
                {
                    mediaReference = MediaReferenceBase.Parse<MediaReference>(token);
                    list.Add(mediaReference);
                }
                return list;
            }
            catch (Exception)
            {
                // Any read or parse error, such as a token of the wrong shape for the requested
                // type, produces null instead of propagating.
                return null;
            }
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            writer.WriteValue(value.ToString());
        }
    }
}
