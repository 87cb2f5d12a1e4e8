/*
 * Builds display metadata for enum values from the attributes on their fields and caches one
 * descriptor per value. Parse(Enum) looks up or creates a descriptor under a lock on a shared
 * dictionary, and Parse(Type) and Parse(Array) run each value through it in order. The private
 * constructor finds the value's field by name and copies DefaultValue, Description, DisplayName
 * and Browsable from attributes, falling back to the member name for DisplayName.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;

using QuasaRo.Common.Lib.Reflection;

namespace QuasaRo.Common.Lib.ComponentModel
{
    [Serializable]
    public class EnumDescriptor
    {
        public string DefaultValue { get; set; }
        public string Description { get; set; }
        public string DisplayName { get; set; }
        public bool Browsable { get; set; }

        private readonly Enum _enum;
        public Enum Enum => _enum;

        private readonly FieldInfo _fieldInfo;

        private EnumDescriptor(Enum item)
        {
            if (item == null)
            {
                return;
            }

            _enum = item;
            // Looking up the field by ToString finds nothing for a combined flags value ("A, B")
            // or an undefined number ("5"); then _fieldInfo stays null and every property,
            // DisplayName included, keeps its default.
            _fieldInfo = _enum.GetType().GetField(_enum.ToString());
            if (_fieldInfo != null)
            {
                DefaultValueAttribute defaultValueAttribute = GetAttribute<DefaultValueAttribute>();
                if (defaultValueAttribute != null)
                {
                    DefaultValue = defaultValueAttribute.Value?.ToString();
                }

                DescriptionAttribute descriptionAttribute = GetAttribute<DescriptionAttribute>();
                if (descriptionAttribute != null)
                {
                    Description = descriptionAttribute.Description;
                }

                EnumDisplayNameAttribute displayNameAttribute = GetAttribute<EnumDisplayNameAttribute>();
                DisplayName = displayNameAttribute != null ? displayNameAttribute.DisplayName : _enum.ToString();

                BrowsableAttribute browsableAttribute = GetAttribute<BrowsableAttribute>();
                if (browsableAttribute != null)
                {
                    Browsable = browsableAttribute.Browsable;
                }
            }
        }

        public TAttribute GetAttribute<TAttribute>()
            where TAttribute : Attribute
        {
            return ReflectionUtil.GetAttribute<TAttribute>(_fieldInfo, true);
        }

        public TAttribute[] GetAttributes<TAttribute>()
            where TAttribute : Attribute
        {
            return ReflectionUtil.GetAttributes<TAttribute>(_fieldInfo, true);
        }

        private static readonly Dictionary<Enum, EnumDescriptor> EnumDescriptors = new Dictionary<Enum, EnumDescriptor>();
        /// <summary>
        /// Built with a null item, so it has no enum, no field and no properties set; it is
        /// returned for null input and never cached.
        /// </summary>
        public static readonly EnumDescriptor Empty = new EnumDescriptor(null);

        public static EnumDescriptor Parse(Enum item)
        {
            if (item == null)
            {
                return Empty;
            }

            // The lock makes lookup and insertion one step, so concurrent callers asking for the
            // same value get the same cached instance.
            lock (EnumDescriptors)
            {
                // Boxed enum keys compare by type and value, so two boxes of the same member share
                // one entry.
                if (EnumDescriptors.ContainsKey(item))
                {
                    return EnumDescriptors[item];
                }

                var enumDescriptor = new EnumDescriptor(item);
                EnumDescriptors.Add(item, enumDescriptor);
                return enumDescriptor;
            }
        }

        public static IList<EnumDescriptor> Parse(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException("type");
            }
            if (!typeof(Enum).IsAssignableFrom(type))
            {
                throw new ArgumentException("The supplied type is not an Enum.");
            }

            // Values come back sorted by their underlying numbers, compared as unsigned, so the
            // list follows numeric order rather than declaration order.
            var array = Enum.GetValues(type);
            return Parse(array);
        }

        public static IList<EnumDescriptor> Parse(Array enums)
        {
            if (enums == null)
            {
                throw new ArgumentNullException("enums");
            }

            var list = new List<EnumDescriptor>(enums.Length);
            for (int i = 0; i < enums.Length; i++)
            {
                // Elements of an enum array box to Enum; an element of any other type throws
                // InvalidCastException.
                Enum item = (Enum)enums.GetValue(i);
                list.Add(Parse(item));
            }
            return list;
        }
    }
}
