/*
 * Stores and reads cache values in Redis string keys as BinaryFormatter byte arrays. A missing key
 * reads back as a null byte array, which TryGet reports as a miss and Get turns into the default
 * value.
 */
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using StackExchange.Redis;

namespace QuasaRo.Core.Platform {
    static class RedisExtensions {
        public static bool TryGet<T>(this IDatabase cache, string key, out T value) {
            // A missing key gives a null RedisValue, which casts to a null array here.
            var bytes = (byte[])cache.StringGet(key);
            if (bytes == null) {
                value = default(T);
                return false;
            }
            // The cast to T throws InvalidCastException if the stored object has another type.
            value = Deserialize<T>(bytes);
            return true;
        }

        public static object Get(this IDatabase cache, string key) {
            return Deserialize<object>((byte[])cache.StringGet(key));
        }

        public static void Set(this IDatabase cache, string key, object value) {
            cache.StringSet(key, Serialize(value));
        }

        /// <summary>
        /// Null input gives a null array instead of serializing, which is what StringSet is then
        /// given.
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

        /// <summary>
        /// Used by Get with T as object, so a missing key returns null there instead of throwing.
        /// </summary>
        static T Deserialize<T>(byte[] bytes) {
            if (bytes == null) {
                return default(T);
            }
            var binaryFormatter = new BinaryFormatter();
            using (var memoryStream = new MemoryStream(bytes))
            {
                return (T)binaryFormatter.Deserialize(memoryStream);
            }
        }
    }
}
