#region

using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Linq;
using System.Reflection;
using QuasaRo.Common.Lib.Reflection;

#endregion

namespace QuasaRo.Common.Lib
{
	/// <summary>
	/// Reads display names from enum members, and falls back to the member name when no
	/// DisplayAttribute is present.
	/// </summary>
	public static class EnumExtensions
	{
		/// <summary>
		/// Gets the name from an enum field based on a DisplayAttribute
		/// </summary>
		public static string GetName(this Enum val)
		{
			if (val == null)
			{
				return null;
			}
			var attribute = ReflectionUtil.GetAttribute<DisplayAttribute>(EnumUtil.GetEnumInfo(val));
			return attribute == null ? val.ToString() : attribute.GetName();
		}

		/// <summary>
		/// Typically used to get all enum values when an enum is declared with the FlagsAttribute
		/// </summary>
		public static IList<string> GetNames<TEnum>(this TEnum val)
		{
			var names = new List<string>();
			var type = typeof(TEnum);

			if (!type.IsEnum)
			{
				throw new ArgumentException(@"val must be an enum", nameof(val));
			}

			// Convert.ToInt32 requires the underlying value to fit in an int; larger uint or long
			// values throw OverflowException.
			var rest = Convert.ToInt32(val);

			// Non-flags enums and the zero value yield exactly one name.
			if (type.GetCustomAttributes(typeof(FlagsAttribute), false).Length == 0 || rest == 0)
			{
				return new List<string> { GetName((Enum)Enum.ToObject(type, rest)) };
			}

			// Enum.GetValues returns members by ascending value, so single bits are taken before
			// the composites that contain them. Example: with Read=1, Write=2, ReadWrite=3, a
			// value of 3 gives "Read", "Write" and never "ReadWrite".
			foreach (var enumValue in Enum.GetValues(type))
			{
				if (rest == 0)
				{
					break;
				}

				var intValue = Convert.ToInt32(enumValue);
				// A zero member would match every value, so it is skipped.
				if (intValue == 0)
				{
					continue;
				}

				if ((intValue & rest) == intValue)
				{
					var name = GetName((Enum)Enum.ToObject(type, enumValue));
					names.Add(name);

					// remove bit from rest-set to indicate that this value is covered
					rest &= ~intValue;
				}
			}

			if (rest != 0)
			{
				// bits left are not covered by any value, add the int value as string
				names.Add(Enum.IsDefined(type, rest) ?
					GetName((Enum)Enum.ToObject(type, rest)) :
					rest.ToString(CultureInfo.InvariantCulture));
			}

			return names;
		}

		/// <summary>
		/// Get the enum values, enumerated by the assigned SortOrder
		/// </summary>
		/// <param name="enumType">Typically typeof(YourEnum)</param>
		public static IEnumerable<TEnum> GetOrderedEnumValues<TEnum>(this Type enumType)
		{
			var enums = enumType.GetFields(BindingFlags.Public | BindingFlags.Static);
			var list = new List<Tuple<int, TEnum>>();

			foreach (var field in enums)
			{
				// Fields without SortOrderAttribute are left out of the result.
				var contextAttribute = field.GetCustomAttributes(typeof(SortOrderAttribute), false).SingleOrDefault() as SortOrderAttribute;
				if (contextAttribute != null)
				{
					list.Add(new Tuple<int, TEnum>(contextAttribute.SortOrder, (TEnum)field.GetValue(null)));
				}
			}

			// OrderBy is stable, so equal sort orders keep the order returned by GetFields.
			return list.OrderBy(x => x.Item1).Select(x => x.Item2).ToList();
		}

		/// <summary>
		/// Retrieve a custom attribute off a field in an ENUM
		/// </summary>
		public static TAttribute GetAttribute<TAttribute>(this Enum value) where TAttribute : Attribute
		{
			var enumType = value.GetType();
			// Enum.GetName returns null for a value that is not a single member, such as a
			// combination of flags, and GetField then throws.
			var name = Enum.GetName(enumType, value);
			return enumType.GetField(name).GetCustomAttributes(false).OfType<TAttribute>().SingleOrDefault();
		}
	}
}
