/*
 * Field-level DisplayNameAttribute for enum members, read by EnumDescriptor; the parameterless
 * form leaves the base display name at its default.
 */
using System;
using System.ComponentModel;

namespace QuasaRo.Common.Lib.ComponentModel
{
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public class EnumDisplayNameAttribute : DisplayNameAttribute
    {
        public EnumDisplayNameAttribute()
        {
        }

        public EnumDisplayNameAttribute(string displayName)
            : base(displayName)
        {
        }
    }
}
