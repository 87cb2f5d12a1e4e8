/*
 * Turns option objects into the flat, colon-separated key/value form used by
 * Microsoft.Extensions.Configuration, and copies public property values between two objects of one
 * type. CreateDiffDictionary walks the second object with an explicit stack instead of recursion.
 * It descends through lists, dictionaries and properties that can be both read and written until
 * it reaches value types, strings or Uris. It emits only those leaves whose value differs from the
 * matching leaf of the first object.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Primitives;

namespace QuasaRo.Common.Configuration
{
    public static class ConfigurationProviderUtil
    {
        /// <summary>
        /// Walks b and returns flattened, colon-separated configuration keys for scalar values that
        /// differ from a. For example, path "QuasaRo:Common" with IdentityPrefix "x" against ""
        /// gives "QuasaRo:Common:IdentityPrefix" = "x".
        /// </summary>
        public static Dictionary<string, string> CreateDiffDictionary<T>(string path, T a, T b) where T : class
        {
            Dictionary<string, string> result = new Dictionary<string, string>();
            var stack = new Stack<Tuple<string, Type, object, object>>();
            stack.Push(new Tuple<string, Type, object, object>(path, typeof(T), a, b));
            while (stack.Count > 0)
            {
                var entry = stack.Pop();
                var keyPath = entry.Item1;
                var itemType = entry.Item2;
                var aValue = entry.Item3;
                var bValue = entry.Item4;
                // A null in the second object produces no key, even where the first object has a
                // non-null value there.
                if (bValue == null)
                {
                    continue;
                }

                if (TypeIsConvertibleToString(itemType))
                {
                    // Equals compares boxed values by value, so LegacyUsernameIsValidIdentifier
                    // true against the default true adds nothing, while false adds "False".
                    if (!Equals(aValue, bValue))
                    {
                        result.Add(keyPath, bValue.ToString());
                    }
                }
                else if (bValue is IList bList)
                {
                    // List items use their index as the key segment, as in
                    // "QuasaRo:Common:ObjectCache:Providers:0"; the first side is pushed as null,
                    // so every non-null item is emitted in full.
                    for (var i = 0; i < bList.Count; i++)
                    {
                        var item = bList[i];
                        if (item != null)
                        {
                            stack.Push(new Tuple<string, Type, object, object>($"{keyPath}:{i}", item.GetType(), null, item));
                        }
                    }
                }
                else if (bValue is IDictionary bDictionary)
                {
                    // Entries use their key's string form as the segment and are also compared
                    // against null; null values are skipped, and null keys or keys that are not
                    // value types, strings or Uris throw.
                    foreach (DictionaryEntry kv in bDictionary)
                    {
                        var dictItem = kv.Value;
                        if (dictItem == null)
                        {
                            continue;
                        }
                        var itemKey = kv.Key;
                        if (itemKey == null)
                        {
                            throw new QuasaRoException("Dictionaries with null keys are not supported: " + keyPath);
                        }
                        var t = itemKey.GetType();
                        if (!TypeIsConvertibleToString(t))
                        {
                            throw new QuasaRoException("Dictionaries with keys of type " + t.FullName + " are not supported. Need a key that can be converted to a string.");
                        }
                        var dictKeyString = itemKey.ToString();
                        stack.Push(new Tuple<string, Type, object, object>(keyPath + ":" + dictKeyString, dictItem.GetType(), null, dictItem));
                    }
                }
                else
                {
                    // Properties come from the declared type, not the runtime type, so members
                    // added only by a subclass are not visited.
                    var props = itemType.GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
                    foreach (var prop in props)
                    {
                        if (!prop.CanRead || !prop.CanWrite)
                        {
                            continue;
                        }
                        var bProp = prop.GetValue(bValue);
                        if (bProp == null)
                        {
                            continue;
                        }

                        object aProp = null;
                        if (aValue != null)
                        {
                            aProp = prop.GetValue(aValue);
                        }
                        stack.Push(new Tuple<string, Type, object, object>(keyPath + ":" + prop.Name, prop.PropertyType, aProp, bProp));
                    }
                }
            }
            return result;
        }

        private static bool TypeIsConvertibleToString(Type itemType)
        {
            // Any struct counts as a leaf, including enums such as SecurityProtocolType, whose
            // ToString gives the member name, for example "Tls12".
            return itemType.IsValueType || itemType == typeof(string) || itemType == typeof(Uri);
        }

        public static void CopyPropertyValues<T>(T src, T dst) where T : class, new()
        {
            // A null source is replaced by a new instance, so the destination is reset to the
            // type's defaults.
            if (src == null)
            {
                src = new T();
            }
            var props = typeof(T).GetProperties(BindingFlags.Public | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
            foreach (var prop in props)
            {
                // Values are assigned as they are, so reference-typed properties such as
                // ObjectCache end up shared by source and destination.
                var propValue = prop.GetValue(src);
                prop.SetValue(dst, propValue);
            }
        }
    }
}
