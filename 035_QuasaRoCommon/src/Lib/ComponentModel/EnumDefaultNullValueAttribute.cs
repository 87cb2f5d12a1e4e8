/*
 * Attribute allowed once on an enum type, holding a string given at construction and exposed
 * read-only through DefaultNullValue.
 */
using System;

namespace QuasaRo.Common.Lib.ComponentModel
{
    [AttributeUsage(AttributeTargets.Enum, AllowMultiple = false)]
    public class EnumDefaultNullValueAttribute : Attribute
    {
        readonly string _defaultNullValue;
        public string DefaultNullValue => _defaultNullValue;

        public EnumDefaultNullValueAttribute(string defaultNullValue)
        {
            _defaultNullValue = defaultNullValue;
        }
    }
}
