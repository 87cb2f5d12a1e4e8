// Stand-in for the maker's reflection helper (ReflectionUtil.GetField), which no registry serves.
using System;
using System.Reflection;

namespace Beldavia.Lib.Reflection
{
    public static class ReflectionUtil
    {
        /// <summary>Value of the named instance field (any visibility) declared on type, read from obj.</summary>
        public static object GetField(Type type, string name, object obj)
        {
            var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field == null ? null : field.GetValue(obj);
        }
    }
}
