/*
 * Represents a cached media entry: an id, a vault id, an optional vault role, and thumbnail and
 * original Media objects. It converts single items and lists to and from JSON. All four
 * conversions share one settings object. Its contract resolver writes only allowlisted properties
 * per declaring type. Its binder is the one MediaReferenceBase uses to restrict $type names.
 */
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.EPiServer.Common
{
    public class MediaCacheItem
    {
        /// <summary>
        /// Null and default values are left out, so an Id of 0 or a null Thumb writes no key. Auto
        /// type naming adds $type only where the runtime type differs from the declared one.
        /// </summary>
        internal static readonly JsonSerializerSettings MediaSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
            ContractResolver = new MediaCacheItemContractResolver(),
            Binder = MediaReferenceBase.MediaSerializerSettings.Binder
        };

        [System.ComponentModel.DefaultValue(0)]
        [JsonProperty("Id")]
        public int Id
        {
            get;
            set;

        }

        [System.ComponentModel.DefaultValue(null)]
        [JsonProperty("Original")]
        public Media Original
        {
            get;
            set;
        }

        [System.ComponentModel.DefaultValue(null)]
        [JsonProperty("Thumb")]
        public Media Thumb
        {
            get;
            set;
        }
        
        [JsonProperty("VaultId")]
        [System.ComponentModel.DefaultValue(0)]
        public int VaultId
        {
            get;
            set;
        }

        [System.ComponentModel.DefaultValue(null)]
        [JsonProperty("VaultRole")]
        public VaultRoles? VaultRole
        {
            get;
            set;
        }

        /// <summary>
        /// Parameterless constructor that Json.NET uses when deserializing.
        /// </summary>
        public MediaCacheItem()
        {
            
        }

        /// <summary>
        /// A cache item with a thumbnail and no original.
        /// </summary>
        public MediaCacheItem(int id, int vaultId, Media thumbMedia) : this(id, vaultId, thumbMedia, null)
        {
        }

        public MediaCacheItem(int id, int vaultId, Media thumbMedia, Media originalMedia)
        {
            Id = id;
            VaultId = vaultId;
            Original = originalMedia;
            Thumb = thumbMedia;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, MediaSerializerSettings);
        }

        /// <summary>
        /// Json.NET returns null for the JSON text null and throws on malformed text.
        /// </summary>
        public static MediaCacheItem Parse(string json)
        {
            return JsonConvert.DeserializeObject<MediaCacheItem>(json, MediaSerializerSettings);
        }
        
        public static List<MediaCacheItem> ParseList(string json)
        {
            return JsonConvert.DeserializeObject<List<MediaCacheItem>>(json, MediaSerializerSettings);
        }

        public static string ToJson(List<MediaCacheItem> list)
        {
            return JsonConvert.SerializeObject(list, MediaSerializerSettings);
        }

        class MediaCacheItemContractResolver : DefaultContractResolver
        {
            /// <summary>
            /// A member is serialized only when its exact declaring type is a key of
            /// PropertiesToKeep and its name is listed for that key. For example, Width declared on
            /// WebMedia is written. A member declared on any other Media subclass is dropped,
            /// because that subclass is not a key.
            /// </summary>
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                if (member == null || member.DeclaringType == null)
                    return null;

                if (PropertiesToKeep.ContainsKey(member.DeclaringType))
                {
                    var keptNames = PropertiesToKeep[member.DeclaringType];
                    if (keptNames.Any(name => string.Equals(name,member.Name)))
                    {
                        return base.CreateProperty(member, memberSerialization);
                    }
                }
                return null;
            }

            /// <summary>
            /// Keys are compared with DeclaringType by equality, so ContentType and Url inherited
            /// from Media stay keyed under Media even on a WebMedia object.
            /// </summary>
            private static readonly Dictionary<System.Type, List<string>> PropertiesToKeep = new Dictionary<System.Type, List<string>>
            {
                {typeof(Media), new List<string> {"ContentType", "Url"}},
                {typeof(WebMedia), new List<string> {"Width", "Height"}},
                {typeof(MediaCacheItem), new List<string> {"Original", "Thumb", "VaultRole", "Id", "VaultId", "Effects"}}
            };
        }
       
    }
}
