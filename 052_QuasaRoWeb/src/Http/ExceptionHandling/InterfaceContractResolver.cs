/*
 * Json.NET contract resolver that serializes an object through the properties of the first listed
 * type it can be assigned to, so that wrappers expose only their interface members.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Web.Http.ExceptionHandling
{
    internal class InterfaceContractResolver : DefaultContractResolver
    {
        private readonly Type[] _types;

        public InterfaceContractResolver(params Type[] types)
        {
            if (types == null)
            {
                throw new ArgumentNullException("types");
            }

            _types = types;
        }

        /// <summary>
        /// The order of _types settles overlaps. For example, an HttpRequestMessageWrapper matched
        /// by IHttpWebRequestInfo gets only its six interface properties, and a type that matches
        /// nothing keeps its own properties.
        /// </summary>
        protected override IList<JsonProperty> CreateProperties(Type type, MemberSerialization memberSerialization)
        {
            foreach (var interfaceType in _types)
            {
                if (interfaceType.IsAssignableFrom(type))
                {
                    return base.CreateProperties(interfaceType, memberSerialization);
                }
            }

            return base.CreateProperties(type, memberSerialization);
        }
    }
}
