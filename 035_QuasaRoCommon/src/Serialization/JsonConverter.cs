using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Common.Serialization
{
    /// <summary>
    /// Shared JSON converters. Null and default values are left out of the output.
    /// </summary>
    public static class JsonConverter
    {
        /// <summary>
        /// Type names are written only where the declared type differs from the actual type.
        /// </summary>
        public static readonly IJsonConverter Default = new JsonConverterImpl(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
        });

        /// <summary>
        /// As Default, with camel-cased property names.
        /// </summary>
        public static readonly IJsonConverter CamelCase = new JsonConverterImpl(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            ContractResolver = new CamelCasePropertyNamesContractResolver()
        });

        /// <summary>
        /// Writes the type name of every object, so a subclass is read back when the caller asks
        /// for its base class.
        /// </summary>
        public static readonly IJsonConverter DefaultBaseClass = new JsonConverterImpl(new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.All,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple
        });

        public class JsonConverterImpl : IJsonConverter
        {
            private readonly JsonSerializerSettings _settings;

            public JsonConverterImpl(JsonSerializerSettings settings)
            {
                _settings = settings;
            }

            public string Serialize(object item)
            {
                return JsonConvert.SerializeObject(item, _settings);
            }

            public T Deserialize<T>(string json)
            {
                return json == null ? default(T) : JsonConvert.DeserializeObject<T>(json, _settings);
            }

            public object Deserialize(string json, Type type)
            {
                return json == null ? null : JsonConvert.DeserializeObject(json, type, _settings);
            }
        }
    }
}
