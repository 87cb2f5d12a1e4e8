/*
 * Converts objects to JSON and back with Newtonsoft.Json, using two settings objects built once in
 * the static constructor. Both drop null and default-valued members. Both also share a contract
 * resolver that leaves certain properties of media format types out. The two settings differ only
 * in how much type information they write.
 */
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.Serialization.Formatters;

namespace QuasaRo.Core.Common.Serialization
{
    [Obsolete("Use QuasaRo.Common.Serialization.JsonConverter instead")]
    public static class JsonConverter
    {
        private static readonly JsonSerializerSettings JsonSettings;
        private static readonly JsonSerializerSettings JsonSettingsForBaseTypeSerialization;

        static JsonConverter()
        {
            JsonSettings = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.Auto,
                TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
                ContractResolver = new DbMediaFormatContractResolver(),
            };

            JsonSettingsForBaseTypeSerialization = new JsonSerializerSettings()
            {
                NullValueHandling = NullValueHandling.Ignore,
                DefaultValueHandling = DefaultValueHandling.Ignore,
                TypeNameHandling = TypeNameHandling.All,
                TypeNameAssemblyFormat = FormatterAssemblyStyle.Simple,
                ContractResolver = new DbMediaFormatContractResolver(),
            };
        }

        public static string SerializeObject(object o)
        {
            return JsonConvert.SerializeObject(o, JsonSettings);
        }

        public static object DeserializeObject(string data, Type type)
        {
            return JsonConvert.DeserializeObject(data, type, JsonSettings);
        }

        public static string SerializeByBaseClass<T>(object o)
        {
            return JsonConvert.SerializeObject(o, JsonSettingsForBaseTypeSerialization);
        }

        public static T DeserializeObjectByBaseClass<T>(String data)
        {
            return JsonConvert.DeserializeObject<T>(data, JsonSettingsForBaseTypeSerialization);
        }

        private class DbMediaFormatContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// Matched by exact, case-sensitive name, and only on members whose declaring type is
            /// MediaFormatBase or derives from it; a property with the same name on any other type
            /// is kept.
            /// </summary>
            private static readonly string[] MediaFormatBasePropertiesToIgnore = new[] { "Id", "Name", "MediaConversionType", "IsInUse", "SystemFormat", "IsEmpty" };

            protected override JsonProperty CreateProperty(MemberInfo member, MemberSerialization memberSerialization)
            {
                if (typeof(MediaFormatBase).IsAssignableFrom(member.DeclaringType) && MediaFormatBasePropertiesToIgnore.Any(x => string.Equals(x, member.Name)))
                {
                    // Giving back no JsonProperty keeps the member out of both writing and
                    // reading, so these values are not carried through this converter's JSON.
                    return null;
                }

                return base.CreateProperty(member, memberSerialization);
            }
        }
    }
}
