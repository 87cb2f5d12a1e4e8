/*
 * Stores objects in a Redis database as BinaryFormatter byte strings and reads them back. Set
 * serializes a value under a key, and TryGet and Get read the bytes and deserialize them. Only
 * reading goes through CachedTypeBinder, which decides which type names the stored bytes may
 * resolve to. A missing key yields default(T) or null rather than an error.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using StackExchange.Redis;

namespace QuasaRo.Core.Platform {
    static class RedisExtensions {
        /// <summary>
        /// Returns false only when the key holds no bytes, so a caller can tell a missing key apart
        /// from a stored value that deserializes to default.
        /// </summary>
        public static bool TryGet<T>(this IDatabase cache, string key, out T value) {
            var bytes = (byte[])cache.StringGet(key);
            if (bytes == null) {
                value = default(T);
                return false;
            }
            value = Deserialize<T>(bytes);
            return true;
        }

        /// <summary>
        /// A missing key gives null bytes, which Deserialize turns into null, so a missing key and
        /// a null result look the same to the caller.
        /// </summary>
        public static object Get(this IDatabase cache, string key) {
            return Deserialize<object>((byte[])cache.StringGet(key));
        }

        public static void Set(this IDatabase cache, string key, object value) {
            cache.StringSet(key, Serialize(value));
        }

        /// <summary>
        /// A null value becomes null bytes rather than a serialized null.
        /// </summary>
        static byte[] Serialize(object o) {
            if (o == null) {
                return null;
            }
            var binaryFormatter = new BinaryFormatter();
            using (var stream = new MemoryStream())
            {
                binaryFormatter.Serialize(stream, o);
                return stream.ToArray();
            }
        }

        static T Deserialize<T>(byte[] bytes) {
            if (bytes == null) {
                return default(T);
            }
            // The binder checks every type named in the stream while deserializing, so a
            // disallowed type throws before the cast to T.
            var binaryFormatter = new BinaryFormatter { Binder = new CachedTypeBinder() };
            using (var memoryStream = new MemoryStream(bytes))
            {
                return (T)binaryFormatter.Deserialize(memoryStream);
            }
        }

        /// <summary>
        /// Cached bytes may only name the types the application caches: QuasaRo types, primitives, dates, arrays
        /// and System.Collections.Generic collections of these, and the comparers such collections carry.
        /// Any other type throws.
        /// </summary>
        sealed class CachedTypeBinder : SerializationBinder {
            public override Type BindToType(string assemblyName, string typeName) {
                // Passing true makes a type name that cannot be resolved throw instead of
                // returning null.
                var type = Type.GetType(typeName + ", " + assemblyName, true);
                if (!IsAllowedType(type)) {
                    throw new SerializationException("Type '" + typeName + "' is not allowed in cached data.");
                }
                return type;
            }

            static bool IsAllowedType(Type type) {
                // Nested arrays unwrap one level per call, so int[][] checks int[] and then int.
                if (type.IsArray) {
                    return IsAllowedType(type.GetElementType());
                }
                if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(DateTimeOffset) || type == typeof(TimeSpan) || type == typeof(Guid)) {
                    return true;
                }
                // Each generic argument is checked recursively. For example, Dictionary<string,
                // List<int>> passes because its definition is in System.Collections.Generic and
                // both string and List<int> pass.
                if (type.IsGenericType) {
                    var definition = type.GetGenericTypeDefinition();
                    return (IsQuasaRoType(definition) || definition.Namespace == "System.Collections.Generic" || definition == typeof(Nullable<>)) && type.GetGenericArguments().All(IsAllowedType);
                }
                // string-keyed dictionaries carry their StringComparer, Entity Framework's navigation sets this comparer
                return IsQuasaRoType(type) || typeof(StringComparer).IsAssignableFrom(type) || type.FullName == "System.Data.Entity.Infrastructure.ObjectReferenceEqualityComparer";
            }

            static bool IsQuasaRoType(Type type) {
                var name = type.Assembly.GetName().Name;
                // The ordinal comparison makes the prefix match case-sensitive, so any assembly
                // whose name starts with QuasaRo counts.
                return name != null && name.StartsWith("QuasaRo", StringComparison.Ordinal);
            }
        }
    }
}
