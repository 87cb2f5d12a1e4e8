using System;

namespace QuasaRo.Core.Lib.Data
{
    /// <summary>
    /// Tells which DateTimeKind a stored DateTime property holds; the data access layer sets that
    /// kind on the values it reads.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class DateTimeKindAttribute : Attribute
    {
        public DateTimeKindAttribute(DateTimeKind kind)
        {
            Kind = kind;
        }

        public DateTimeKind Kind { get; }
    }
}
