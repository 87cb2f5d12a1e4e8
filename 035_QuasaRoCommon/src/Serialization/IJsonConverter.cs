/*
 * JSON conversion with generic deserialization and a Type-based overload for when the target type
 * is known only at run time.
 */
using System;

namespace QuasaRo.Common.Serialization
{
    public interface IJsonConverter
    {
        string Serialize(object item);

        T Deserialize<T>(string json);

        object Deserialize(string json, Type type);
    }
}
