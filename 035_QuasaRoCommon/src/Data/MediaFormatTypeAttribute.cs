/*
 * Marks a class with its paired format type; Inherited is false, so each subclass has to declare
 * its own attribute.
 */
using System;

namespace QuasaRo.Common.Data
{
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
    public sealed class MediaFormatTypeAttribute : Attribute
    {
        public Type FormatType { get; set; }

        public MediaFormatTypeAttribute(Type type)
        {
            FormatType = type;
        }
    }
}
