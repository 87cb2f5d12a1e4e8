/*
 * Exposes one shared debug JSON converter built from settings that drop nulls and defaults,
 * camel-case names, indent output, write type names only when the runtime type differs from the
 * declared one, and skip reference loops.
 */
namespace QuasaRo.Core.Lib
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Serialization;
    using QuasaRo.Common.Serialization;

    public class JsonConverter2
    {
        public static readonly IJsonConverter Debug;
        public static readonly JsonSerializerSettings DebugSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            TypeNameAssemblyFormatHandling = TypeNameAssemblyFormatHandling.Simple,
            ContractResolver = new CamelCasePropertyNamesContractResolver(),
            Formatting = Formatting.Indented,
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        };

        static JsonConverter2()
        {
            // Field initializers run before this body, so DebugSettings is already set here.
            Debug = new QuasaRo.Common.Serialization.JsonConverter.JsonConverterImpl(DebugSettings);
        }
    }
}
