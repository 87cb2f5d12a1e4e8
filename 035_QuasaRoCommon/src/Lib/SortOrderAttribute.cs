using System;

namespace QuasaRo.Common.Lib
{
    /// <summary>
    /// Order in which <see cref="EnumExtensions.GetOrderedEnumValues{TEnum}"/> lists an enum member;
    /// members without it are left out.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
    public sealed class SortOrderAttribute : Attribute
    {
        public int SortOrder { get; }

        public SortOrderAttribute(int sortOrder)
        {
            SortOrder = sortOrder;
        }
    }
}
