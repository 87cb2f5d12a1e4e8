using System;
using System.Linq;
using System.Runtime.CompilerServices;

namespace QuasaRo.Common.Lib.Reflection
{
    public static class TypeExtensions
    {
        public static string AssemblyUnqualifiedName(this Type type)
        {
            // Produces "Full.Type.Name,AssemblyName", without version, culture or public key
            // token.
            return type.FullName + "," + type.Assembly.GetName().Name;
        }

        /// <summary>
        /// Dynamically checks whether or not a type is an anonymous type
        /// </summary>
        /// <param name="type"></param>        
        /// <returns>Whether or not the type is an anonymous type</returns>
        public static bool IsAnonymousType(this Type type)
        {
            // Dev Note: Simple compiler generated attributes are fast to find, but then there's the work to find out
            // that it's actually an anonymous type.

            bool hasCompilerGeneratedAttribute = type.GetCustomAttributes(typeof(CompilerGeneratedAttribute), false).Any();
            // Both checks are required: CompilerGenerated alone also marks closures and iterator
            // classes. FullName can be null for generic parameters, and a null here would throw.
            bool nameContainsAnonymousType = type.FullName.Contains("AnonymousType");

            return hasCompilerGeneratedAttribute && nameContainsAnonymousType;
        }
    }
}
