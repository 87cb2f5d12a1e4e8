/*
 * Newtonsoft converter that only reads: it builds an InRiverEvent from a JSON document using the
 * query paths in QuasaRoSettings. The media item id comes from MediaItemIdQuery. Each entity and
 * custom metadata entry that has a JsonQuery and at least one match adds one DynamicMetadata, and
 * the entry's type decides how that value is shaped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using QuasaRo.InRiverPlugin.Common.Models;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    public class InRiverEventConverter : JsonConverter
    {
        private readonly QuasaRoSettings _config;

        public InRiverEventConverter(QuasaRoSettings config)
        {
            _config = config;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer)
        {
            throw new NotSupportedException();
        }

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var result = new InRiverEvent();
            var jObject = JObject.Load(reader);

            // If the query matches nothing, SelectToken returns null and this line throws. A match
            // that is not an integer also throws.
            var id = jObject.SelectToken(_config.MediaItemIdQuery).ToObject<int>();
            result.MediaItemId = id;
            // Union removes entries that are the same object, so an instance listed in both
            // collections is read once. Entries with equal content but different instances are
            // each read.
            foreach (var entity in _config.Entities.Union(_config.CustomMetadata))
            {
                if (string.IsNullOrEmpty(entity.JsonQuery))
                    continue;

                // One query can match several tokens, for example every element of an array.
                // Entries with no match are left out of Metadata entirely.
                var tokens = jObject.SelectTokens(entity.JsonQuery).ToList();

                if (tokens.Count == 0)
                    continue;

                var definition = new DynamicMetadata
                {
                    DefinitionName = entity.Name,
                    DefinitionType = entity.Type,
                    MetadataDefinitionId = entity.MdDefinitionId

                };
                // The type is lowercased, so matching ignores case. An unknown type still adds the
                // entry, with a null Value.
                switch (definition.DefinitionType.ToLower())
                {
                    case "array":
                    case "cvl":
                        {
                            // Every match is turned into text and joined into one value by the Csv
                            // extension.
                            definition.Value = tokens.Select(t => t.ToString()).Csv();
                            break;
                        }
                    case "string":
                        {
                            definition.Value = tokens.Select(t => t.ToString()).FirstOrDefault();
                            break;
                        }
                    case "integer":
                        {
                            // Only the first match is parsed. Text that is not an integer throws
                            // FormatException.
                            definition.Value = tokens.Select(t => int.Parse(t.ToString())).FirstOrDefault();
                            break;
                        }
                    case "boolean":
                        {
                            // Only the first match is parsed. bool.Parse accepts true or false in
                            // any case and throws on other text.
                            definition.Value = tokens.Select(t => bool.Parse(t.ToString())).FirstOrDefault();
                            break;
                        }
                        case "stringmap":
                        case "localestring":
                        {
                            // A JSON null in the first match gives an empty dictionary instead of
                            // an error.
                            if (tokens[0].Type != JTokenType.Null)
                            {
                                // Reads the stringMap object inside the first match. If it is
                                // absent, jOb is null and an empty dictionary is stored. Otherwise
                                // each property becomes a key with its value as text, for example
                                // {"en":"Red"} becomes en → Red.
                                var jOb = tokens.Select(t => t.Value<JObject>()).FirstOrDefault()?.SelectToken("stringMap")?.Value<JObject>();

                                definition.Value = jOb == null
                                    ? new Dictionary<string, string>()
                                    : jOb.Properties().Select(a => new KeyValuePair<string, string>(a.Name, a.Value.ToString()))
                                    .ToDictionary(a => a.Key, a => a.Value);
                            }
                            else
                            {
                                definition.Value = new Dictionary<string, string>();
                            }

                            break;
                        }
                }

                result.Metadata.Add(definition);
            }

            // ImageType is always left null, because the converter never reads it from the JSON.
            result.ImageType = null;

            return result;
        }


        public override bool CanConvert(Type objectType)
        {
            // Compares simple names only, so a type named InRiverEvent in another namespace also
            // matches.
            return objectType.Name == typeof(InRiverEvent).Name;
        }

        public override bool CanWrite => false;
    }
}
