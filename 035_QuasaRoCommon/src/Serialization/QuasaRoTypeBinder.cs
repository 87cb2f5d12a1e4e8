using System;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Common.Serialization
{
    /// <summary>
    /// A $type may only name a QuasaRo type, or an array or generic collection of such types and primitives;
    /// any other type name throws. Binds the web app's request data and the client's response data.
    /// </summary>
    public sealed class QuasaRoTypeBinder : ISerializationBinder
    {
        private readonly DefaultSerializationBinder _inner = new DefaultSerializationBinder();
        private readonly string _data;

        /// <param name="data">What the bound JSON is, for the message (e.g. "request data").</param>
        public QuasaRoTypeBinder(string data)
        {
            _data = data;
        }

        public Type BindToType(string assemblyName, string typeName)
        {
            Type type = _inner.BindToType(assemblyName, typeName);
            if (!IsAllowedType(type))
            {
                throw new JsonSerializationException("Type '" + typeName + "' is not allowed in " + _data + ".");
            }
            return type;
        }

        public void BindToName(Type serializedType, out string assemblyName, out string typeName)
        {
            _inner.BindToName(serializedType, out assemblyName, out typeName);
        }

        private static bool IsAllowedType(Type type)
        {
            if (type.IsArray)
            {
                return IsAllowedType(type.GetElementType());
            }
            if (type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime) || type == typeof(Guid))
            {
                return true;
            }
            if (type.IsGenericType && !type.IsGenericTypeDefinition)
            {
                Type definition = type.GetGenericTypeDefinition();
                bool definitionAllowed = IsQuasaRoType(definition) || definition.Namespace == "System.Collections.Generic" || definition == typeof(Nullable<>);
                return definitionAllowed && type.GetGenericArguments().All(IsAllowedType);
            }
            return IsQuasaRoType(type);
        }

        private static bool IsQuasaRoType(Type type)
        {
            string name = type.Assembly.GetName().Name;
            return name != null && name.StartsWith("QuasaRo", StringComparison.Ordinal);
        }
    }
}
