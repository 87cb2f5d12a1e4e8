/*
 * Wraps one queued plugin event as its type plus an untyped argument, serialized under the JSON
 * keys "eventType" and "argument". After the JSON is read back, Argument holds a Newtonsoft token.
 * CastAs turns that token into one of the known argument classes, and ToString formats the event
 * for log lines.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;


namespace QuasaRo.Core.PlusProcessorPlugin
{
    public class EventArgument
    {
        /// <summary>
        /// Required.AllowNull means the key must be present in the JSON, though its value may be
        /// null.
        /// </summary>
        [JsonProperty(PropertyName = "eventType", Required = Required.AllowNull)]
        public PluginEvents EventType { get; set; }
        [JsonProperty(PropertyName = "argument", Required = Required.Default)]
        public object Argument { get; set; }

        public EventArgument()
        {

        }
        public EventArgument(PluginEvents eventType, Object argument)
        {
            EventType = eventType;
            Argument = argument;
        }

        /// <summary>
        /// Returns null when there is no argument. Otherwise it picks a conversion by comparing T
        /// against each supported type in turn.
        /// </summary>
        public T CastAs<T>() where T : class
        {
            if (Argument == null)
                return null;

            // The token conversions below depend on Argument being a JToken, as it is after
            // JsonConvert reads an object-typed property.
            var token = (JToken)Argument;

            if (typeof(T) == typeof(List<MetadataArgument>))
            {
                // When T is the metadata list but the JSON is not an array, the code falls through
                // and ends in the final as-cast.
                if (Argument.GetType() == typeof(JArray))
                {
                    return token.ToObject<List<QuasaRo.Core.DataAccess.Repositories.MetadataCacheArgs>>()
                        ?.Select(a =>
                        {
                            // A missing side gives an empty string rather than null, and the
                            // definition id comes from the after side (0 when that side is
                            // absent).
                            var before = a.MetadataBefore?.Value != null ? a.MetadataBefore.Value.ToString() : string.Empty;
                            var after = a.MetadataAfter?.Value != null ? a.MetadataAfter.Value.ToString() : string.Empty;
                            return new MetadataArgument()
                            {
                                VersionId = a.VersionId,
                                MetadataDefinitionId = a.MetadataAfter?.MetadataDefinitionId ?? 0,
                                ValueBefore = before,
                                ValueAfter = after
                            };
                        }).ToList<MetadataArgument>() as T;
                }
            }

            // Only the two version ids are copied, and MediaItemId keeps its default value.
            if (typeof(T) == typeof(MediaVersionArgument))
            {
                var cacheArgs = token.ToObject<DataAccess.Repositories.MediaVersionCacheArgs>();

                if (cacheArgs == null)
                    return null;

                var inst = new MediaVersionArgument()
                {
                    NewVersionId = cacheArgs.NewVersionId,
                    OldVersionId = cacheArgs.OldVersionId,
                };

                return inst as T;
            }

            if (typeof(T) == typeof(IdArgument))
            {
                return token.ToObject<IdArgument>() as T;
            }

            // Any other T gets the stored argument through a plain as-cast, which is null when it
            // is not a T.
            return Argument as T;
        }

        public override string ToString()
        {
            string argstr = null;
            if (Argument != null)
            {
                // This matches any generic List, but only items of a List<MetadataArgument> are
                // written out, so any other list prints as "[]". For example, two metadata items
                // print as "[a, b]".
                if (Argument.GetType().Name == "List`1")
                {
                    var delim = "";
                    argstr = "[";
                    if (Argument is List<MetadataArgument> args)
                    {
                        foreach (var arg in args)
                        {
                            argstr += $"{delim}{arg}";
                            delim = ", ";
                        }
                    }
                    argstr += "]";
                }
                else
                {
                    argstr = Argument.ToString();
                }
            }

            // With no argument the result is "type: UpdateAsset, args: null".
            return $"type: {EventType}, args: {argstr ?? "null"}";
        }

    }
}
