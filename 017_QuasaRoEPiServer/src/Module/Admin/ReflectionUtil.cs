using System;
using System.Reflection;

namespace QuasaRo.EPiServer.Module.Admin
{
    /// <summary>
    /// Reads and writes a property by name where the host page may or may not have it.
    /// </summary>
    internal static class ReflectionUtil
    {
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.FlattenHierarchy;

        /// <summary>The property's value, or null when the type has no such property.</summary>
        public static object GetProperty(Type type, string name, object target)
        {
            var property = type.GetProperty(name, Flags);
            return property == null ? null : property.GetValue(target, null);
        }

        /// <summary>Sets the property when the type has it.</summary>
        public static void SetProperty(Type type, string name, object target, object value)
        {
            var property = type.GetProperty(name, Flags);
            if (property != null)
                property.SetValue(target, value, null);
        }
    }
}
