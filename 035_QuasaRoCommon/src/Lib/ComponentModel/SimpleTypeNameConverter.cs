/*
 * Converts between Type objects and type-name strings. ConvertTo accepts a Type or null and
 * returns the result of AssemblyUnqualifiedName for it. ConvertFrom resolves a string with
 * Type.GetType, falls back to the assembly that holds ConfigurationException, and throws when
 * neither finds the type.
 */
using System;
using System.Configuration;
using System.ComponentModel;
using System.Globalization;

using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Common.Lib.ComponentModel
{
    public sealed class SimpleTypeNameConverter : TypeConverter
    {
        public override Object ConvertTo(ITypeDescriptorContext context, CultureInfo culture, Object value, Type destinationType)
        {
            // A value that is not a Type goes to ValidateType, which lets only null through; the
            // cast then yields null, and null is returned.
            if (!(value is Type))
            {
                ValidateType(value, typeof(Type));
            }

            var type = (Type)value;
            return (type == null) ? null : type.AssemblyUnqualifiedName();
        }

        public override Object ConvertFrom(ITypeDescriptorContext context, CultureInfo culture, Object value)
        {
            Type type = GetTypeImpl((string)value, false);
            if (type == null)
            {
                throw new ArgumentException("Type cannot be resolved", (string)value);
            }

            return type;
        }

        internal void ValidateType(object value, Type expected)
        {
            if ((null != value) && (value.GetType() != expected))
            {
                throw new ArgumentException("Unsupported value type", "expected");
            }
        }

        private static Type GetTypeImpl(string typeString, bool throwOnError)
        {
            Type type = null;
            Exception exception = null;
            try
            {
                // Even with throwOnError false, GetType can still throw in some cases, for example
                // for a null name; that exception is held and rethrown only if the fallback also
                // finds nothing.
                type = Type.GetType(typeString, throwOnError);
            }
            catch (Exception ex)
            {
                exception = ex;
            }

            if (type == null)
            {
                type = GetLegacyType(typeString);

                if ((type == null) && (exception != null))
                {
                    throw exception;
                }
            }
            return type;
        }

        private static Type GetLegacyType(string typeString)
        {
            Type result = null;
            try
            {
                result = typeof(ConfigurationException).Assembly.GetType(typeString, false);
            }
            catch { }
            return result;
        }
    }

}
