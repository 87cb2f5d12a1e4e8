using System;

namespace QuasaRo.Common.Lib
{
    public static class ActivatorUtil
    {
        /// <summary>
        /// Creates an instance of the type named by an assembly-qualified type name, as T.
        /// </summary>
        public static T CreateInstance<T>(string typeName)
        {
            var type = Type.GetType(typeName, true);
            if (!typeof(T).IsAssignableFrom(type))
                throw new InvalidCastException("Type " + type.FullName + " is not a " + typeof(T).FullName + ".");
            return (T)Activator.CreateInstance(type);
        }
    }
}
