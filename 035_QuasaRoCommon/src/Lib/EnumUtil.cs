#region

using System;
using System.Reflection;
using System.Text.RegularExpressions;
using QuasaRo.Common.Lib.ComponentModel;
using QuasaRo.Common.Lib.Reflection;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class EnumUtil
	{
		/// <summary>
		/// Tries to parse an enum, and returns a default value instead of throwing an exception, if the string cannot be parsed.
		/// </summary>
		public static object ParseValidEnum(Type type, string value)
		{
			return ParseValidEnum(type, value, null);
		}

		/// <summary>
		/// Tries to parse an enum, and returns the default value, if the string cannot be parsed.
		/// </summary>
		public static object ParseValidEnum(Type type, string value, object defaultValue)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			// Null or empty input returns defaultValue without trying to parse.
			if (string.IsNullOrEmpty(value))
			{
				return defaultValue;
			}

			// Parsing ignores case and also accepts numeric strings, which succeed even when no
			// member has that value. Only ArgumentException maps to defaultValue;
			// OverflowException from a number outside the underlying range still propagates.
			try
			{
				return Enum.Parse(type, value, true);
			}
			catch (ArgumentException)
			{
				return defaultValue;
			}
		}

		public static FieldInfo GetEnumInfo(Enum value)
		{
			// ToString gives a member name only for a defined single value. For combined flags or
			// undefined numbers no field matches, and this returns null.
			return value.GetType().GetField(value.ToString());
		}

		public static string GetDisplayName(Enum value)
		{
			var attribute = ReflectionUtil.GetAttribute<EnumDisplayNameAttribute>(GetEnumInfo(value));
			if (attribute == null)
			{
				throw new ArgumentException($"The enum {value} is missing the DisplayNameAttribute");
			}
			return attribute.DisplayName;
		}

		/// <summary>
		/// Parses an enum that has been serialized by EnumUtil.ToString()
		/// </summary>
		public static object Parse(Type type, string stringToParse)
		{
			if (string.IsNullOrEmpty(stringToParse))
			{
				throw new ArgumentNullException(nameof(stringToParse));
			}

			// Reverses ToString: "Read|Write" parses each name and sums them, giving 3 for Read=1
			// and Write=2.
			var values = stringToParse.Split('|');
			// Starts from zero of the underlying type, so the result is a boxed number rather than
			// a boxed enum.
			var result = Activator.CreateInstance(Enum.GetUnderlyingType(type));

			foreach (var value in values)
			{
				var parsedValue = Enum.Parse(type, value, true);
				result = AddValue(result, parsedValue);
			}

			return result;
		}

		/// <summary>
		/// I could not find a better way.... we need to cast the object, do a "+", and put it back into an object
		/// </summary>
		private static object AddValue(object originalValue, object valueToAdd)
		{
			// Values are added, not ORed, so a repeated name or overlapping flags count twice.
			if (originalValue == null)
			{
				return valueToAdd;
			}

			// In C#, adding two short, byte, ushort or sbyte values yields an int, so those
			// branches cast the sum back to the original type.
			if (originalValue is short)
			{
				return (short)((short)originalValue + (short)valueToAdd);
			}
			if (originalValue is int)
			{
				return (int)originalValue + (int)valueToAdd;
			}
			if (originalValue is long)
			{
				return (long)originalValue + (long)valueToAdd;
			}
			if (originalValue is byte)
			{
				return (byte)((byte)originalValue + (byte)valueToAdd);
			}
			if (originalValue is ushort)
			{
				return (ushort)((ushort)originalValue + (ushort)valueToAdd);
			}
			if (originalValue is uint)
			{
				return (uint)originalValue + (uint)valueToAdd;
			}
			if (originalValue is ulong)
			{
				return (ulong)originalValue + (ulong)valueToAdd;
			}
			if (originalValue is sbyte)
			{
				return (sbyte)((sbyte)originalValue + (sbyte)valueToAdd);
			}
			throw new NotSupportedException("Cannot Add values of type " + originalValue.GetType().FullName);
		}

		/// <summary>
		/// Handles serialization of [Flags] enums. This is similar to the way XsdGenerator handles enum serialization
		/// </summary>
		public static string ToString(object enumValue)
		{
			if (enumValue == null)
			{
				throw new ArgumentNullException(nameof(enumValue));
			}

			// Flags values print as "Read, Write". This turns the separators into "|", giving
			// "Read|Write", which Parse accepts.
			return Regex.Replace(enumValue.ToString(), @"\s*,\s*", "|");
		}
	}
}
