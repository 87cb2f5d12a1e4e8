using System;
using Newtonsoft.Json;

namespace QuasaRo.Core.Lib
{
    /// <summary>
    /// This is an General Purpose Converter for any specific object type.
    /// </summary>
    /// <typeparam name="TConcrete"></typeparam>
    public class ConcreteTypeConverter<TConcrete> : JsonConverter
    {
        //can convert
        public override bool CanConvert(Type objectType)
        {
            // Accepts every type. Attach it only through JsonConverter attributes on specific
            // members, or it will take over all types.
            return true;
        }

        //ReadJson
        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            // objectType is ignored, and the data is always read as TConcrete. This lets an
            // interface-typed member deserialize into a concrete class.
            return serializer.Deserialize<TConcrete>(reader);
        }

        //WriteJson
        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            serializer.Serialize(writer, value);
        }
    }
}
