/*
 * Generates random test data (booleans, numbers, strings, dates, colors, enums and arrays) and
 * picks items from lists, with GetRandomObject dispatching on a Type to the matching generator.
 * Most draws go through the swappable RandomHelper, whose default RngRandomHelper turns
 * cryptographic random bytes into a double in [0, 1) and scales it into an integer range whose
 * upper bound is exclusive. Many overloads chain down to a few core methods. The string and Int32
 * generators reroll until the result avoids a list of forbidden values.
 */
#region

using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using QuasaRo.Common.Data;

#endregion

namespace QuasaRo.Common.Lib
{
	public static class RandomUtil
	{
		// ReSharper disable once MemberCanBePrivate.Global
		// ReSharper disable once UnusedAutoPropertyAccessor.Global
		internal static IRandomHelper RandomHelper { get; set; } = new RngRandomHelper();

		private const string ValidCharactersForLetterString = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ";
		public const int DefaultStringLength = 20;
		/// <summary>
		/// Default plus-or-minus spread applied to string lengths; with DefaultStringLength 20 the
		/// length falls between 15 and 25.
		/// </summary>
		public const int DefaultStringLengthVariation = 5;

		public const int DefaultArrayLength = 5;
		/// <summary>
		/// Chance in percent that GetRandomObject returns null for a Nullable&lt;T&gt; type.
		/// </summary>
		public const int DefaultPercentageNullableNullOccurrence = 10;

		public static bool GetRandomBoolean()
		{
			// Next(2) yields 0 or 1, so true and false have even odds.
			return RandomHelper.Next(2) == 1;
		}

		public static bool? GetRandomNullableBoolean()
		{
			// One draw in three gives null; otherwise a fresh coin flip decides, so true and false
			// also come out one time in three each.
			return RandomHelper.Next(3) == 0 ? default(bool?) : GetRandomBoolean();
		}

		public static string GetRandomString()
		{
			return GetRandomString(DefaultStringLength);
		}

		public static string GetRandomString(int length)
		{
			return GetRandomString(length, DefaultStringLengthVariation);
		}

		public static string GetRandomString(int length, int delta)
		{
			if (delta != 0)
			{
				// The upper bound is exclusive, hence the +1: length 20 with delta 5 draws from 15
				// through 25 inclusive.
				length = GetRandomInt32(length - delta, length + delta + 1);
			}

			// A delta larger than length can draw a negative length, which is clamped to give an
			// empty string.
			if (length < 0)
			{
				length = 0;
			}

			return GetRandomLetterAndDigitString(length);
		}

		public static string GetRandomLetterAndDigitString(int length)
		{
			return GetRandomLetterAndDigitString(length, null);
		}

		public static string GetRandomLetterAndDigitString(params string[] notValidValues)
		{
			return GetRandomLetterAndDigitString(DefaultStringLength, notValidValues);
		}

		public static string GetRandomLetterAndDigitString(int length, params string[] notValidValues)
		{
			var sb = new StringBuilder(length);
			string randomString;
			// Rebuilds the whole string until it matches none of notValidValues; the builder is
			// cleared between attempts, so each candidate has exactly length characters.
			while (true)
			{
				for (var i = 0; i < length; i++)
				{
					sb.Append(GetRandomLetterAndDigit());
				}

				randomString = sb.ToString();
				if (IsValidValue(randomString, notValidValues))
				{
					break;
				}
				sb.Remove(0, length);
			}

			return randomString;
		}

		public static string GetRandomLetterString(int length, int delta)
		{
			// Passes null for notValidValues, so only the length spread and the letter alphabet
			// constrain the result.
			return GetRandomString(length, delta, ValidCharactersForLetterString, null);
		}

		public static char GetRandomLetterAndDigit()
		{
			char randomNextChar;
			do
			{
				// Draws character codes from 49 up to but not including 122, and retries any code
				// that char.IsLetterOrDigit rejects, so the punctuation in that span never comes
				// out.
				randomNextChar = (char)RandomHelper.Next(49, 122);
			} while (!char.IsLetterOrDigit(randomNextChar));

			return randomNextChar;
		}

		private static bool IsValidValue(string value, string[] notValidValues)
		{
			// Null or empty lists accept everything; null entries are ignored, and the rest are
			// compared with ordinal, case-sensitive string Equals.
			if (notValidValues == null || notValidValues.Length == 0)
			{
				return true;
			}

			foreach (var notValidValue in notValidValues)
			{
				if (notValidValue == null) continue;
				if (notValidValue.Equals(value))
				{
					return false;
				}
			}

			return true;
		}

		public static string GetRandomString(int length, int delta, string validCharacters, params string[] notValidValues)
		{
			if (delta != 0)
			{
				length = GetRandomInt32(length - delta, length + delta + 1);
			}

			if (length < 0)
			{
				length = 0;
			}

			string randomString;
			var sb = new StringBuilder();
			while (true)
			{
				for (var i = 0; i < length; i++)
				{
					// Each character is picked uniformly by index; an empty validCharacters makes
					// the default helper throw whenever length is above zero.
					var charIndex = RandomHelper.Next(validCharacters.Length);
					sb.Append(validCharacters[charIndex]);
				}

				randomString = sb.ToString();
				if (IsValidValue(randomString, notValidValues))
				{
					break;
				}
				sb.Remove(0, length);
			}

			return randomString;
		}

		public static string GetRandomString(int length, string validCharacters)
		{
			// Applies the default spread of 5, so the length is not exact; the four-argument
			// overload with delta 0 gives an exact length.
			return GetRandomString(length, DefaultStringLengthVariation, validCharacters, null);
		}

		public static int GetRandomInt32()
		{
			// The upper bound is exclusive, so int.MaxValue itself is never returned.
			return GetRandomInt32(int.MinValue, int.MaxValue);
		}

		public static int GetRandomInt32(int maxValue)
		{
			return GetRandomInt32(0, maxValue);
		}

		public static int GetRandomInt32(int minValue, int maxValue)
		{
			return GetRandomInt32(minValue, maxValue, null);
		}

		public static int GetRandomInt32(int minValue, int maxValue, params int[] notValidValues)
		{
			var hasNotValidValues = notValidValues != null && notValidValues.Length > 0;
			int randomNo;
			do
			{
				// Keeps drawing until the number is not in notValidValues; without such a list the
				// first draw is taken.
				randomNo = RandomHelper.Next(minValue, maxValue);

				if (!hasNotValidValues)
				{
					break;
				}

				var valid = true;
				foreach (var v in notValidValues)
				{
					if (v == randomNo)
					{
						valid = false;
						break;
					}
				}

				if (valid)
				{
					break;
				}
			} while (true);

			return randomNo;
		}

		public static int GetRandomInt32Except(params int[] notValidValues)
		{
			return GetRandomInt32(int.MinValue, int.MaxValue, notValidValues);
		}

		[CLSCompliant(false)]
		public static sbyte GetRandomSByte()
		{
			// 127 is the exclusive bound, so results range from -128 to 126.
			return GetRandomSByte(-128, 127);
		}

		[CLSCompliant(false)]
		public static sbyte GetRandomSByte(sbyte maxValue)
		{
			return GetRandomSByte(0, maxValue);
		}

		[CLSCompliant(false)]
		public static sbyte GetRandomSByte(sbyte minValue, sbyte maxValue)
		{
			return (sbyte)RandomHelper.Next(minValue, maxValue);
		}

		public static Enum GetRandomEnum(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			if (!typeof(Enum).IsAssignableFrom(type))
			{
				throw new ArgumentException("The supplied type is not an enum", nameof(type));
			}

			// Picks uniformly among the values returned by Enum.GetValues.
			var allOptions = Enum.GetValues(type);
			var index = RandomHelper.Next(allOptions.Length);
			return allOptions.GetValue(index) as Enum;
		}

		public static decimal GetRandomDecimal()
		{
			// new decimal(-1, -1, -1, ...) sets all 96 mantissa bits, the largest decimal
			// magnitude, and the bool argument sets the sign; the coin flip picks the sign and
			// NextDouble the fraction.
			return GetRandomBoolean() ?
				(decimal)RandomHelper.NextDouble() * new decimal(-1, -1, -1, false, 0) :
				(decimal)RandomHelper.NextDouble() * new decimal(-1, -1, -1, true, 0);
		}

		public static double GetRandomDouble()
		{
			// Scaling by MaxValue or MinValue spreads results of either sign across the full
			// double range.
			return GetRandomBoolean() ?
				GetRandomDouble(double.MaxValue) :
				GetRandomDouble(double.MinValue);
		}

		public static double GetRandomDouble(double maxValue)
		{
			return RandomHelper.NextDouble() * maxValue;
		}

		/// <summary>
		/// Generates true with the given probability.
		/// </summary>
		/// <param name="percent">Probability of generating true.</param>
		public static bool IsTrue(int percent)
		{
			// Draws 1 to 100, so percent 10 gives true for draws 1 through 10, ten chances in a
			// hundred; 0 or less never yields true, and 100 or more always does.
			return GetRandomInt32(1, 101) <= percent;
		}

		public static char GetRandomChar()
		{
			// char.MaxValue + 1 is an int, so every code from 0 to 65535 can come out.
			return (char)GetRandomInt32(char.MinValue, char.MaxValue + 1);
		}

		public static byte GetRandomByte()
		{
			return (byte)GetRandomInt32(0, 256);
		}

		public static float GetRandomSingle()
		{
			return GetRandomBoolean() ?
				GetRandomSingle(float.MaxValue) :
				GetRandomSingle(float.MinValue);
		}

		public static float GetRandomSingle(float maxValue)
		{
			return (float)(RandomHelper.NextDouble() * maxValue);
		}

		public static float GetRandomSingle(float minValue, float maxValue)
		{
			// The span is computed in double because maxValue - minValue can exceed the float
			// range, as from float.MinValue to float.MaxValue.
			var dif = (double)maxValue - minValue;
			dif = GetRandomDouble(dif);
			return minValue + (float)dif;
		}

		public static long GetRandomInt64()
		{
			return GetRandomBoolean() ?
				GetRandomInt64(long.MaxValue) :
				GetRandomInt64(long.MinValue);
		}

		public static long GetRandomInt64(long minValue, long maxValue)
		{
			// Offsets a draw in [0, maxValue - minValue) by minValue, so minValue is inclusive and
			// maxValue exclusive.
			return GetRandomInt64(maxValue - minValue) + minValue;
		}

		public static long GetRandomInt64(long maxValue)
		{
			// A negative maxValue gives a result between maxValue and 0, which is how
			// GetRandomInt64() reaches negative numbers.
			return (long)(RandomHelper.NextDouble() * maxValue);
		}

		public static short GetRandomInt16()
		{
			return (short)GetRandomInt32(short.MinValue, short.MaxValue + 1);
		}

		public static object GetRandomTimeSpan()
		{
			// Uses any tick count in the signed 64-bit range, so the span can be positive or
			// negative.
			return new TimeSpan(GetRandomInt64());
		}

		public static DateTime GetRandomDateTime()
		{
			// Ticks stay between the DateTime minimum and maximum, so the constructor accepts
			// them.
			return new DateTime(GetRandomInt64(DateTime.MinValue.Ticks, DateTime.MaxValue.Ticks));
		}

		public static DateTimeOffset GetRandomDateTimeOffset()
		{
			return new DateTimeOffset(GetRandomDateTime());
		}

		public static Color GetRandomColor()
		{
			// Each channel is drawn from 0 to 254 because the bound is exclusive; the
			// three-argument FromArgb makes the color fully opaque.
			return Color.FromArgb(RandomHelper.Next(0, 255), RandomHelper.Next(0, 255), RandomHelper.Next(0, 255));
		}

		/// <summary>
		/// Fills an array of any rank by recursion: indices holds the fixed leading coordinates,
		/// each level adds one more, and the innermost level stores a GetRandomObject value. For a
		/// 5x5 array, the first call loops over row i and recurses with [i], which loops over j and
		/// sets [i, j].
		/// </summary>
		private static void InstanceArrayItems(Array array, Type type, int[] indices)
		{
			var originalLength = 0;
			if (indices != null)
			{
				originalLength = indices.Length;
			}

			var newIndices = new int[originalLength + 1];
			if (indices != null && indices.Length > 0)
			{
				Array.Copy(indices, 0, newIndices, 0, indices.Length);
			}

			for (var i = 0; i < array.GetLength(originalLength); i++)
			{
				newIndices[originalLength] = i;
				if (originalLength + 1 == array.Rank)
				{
					var value = GetRandomObject(type);
					array.SetValue(value, newIndices);
				}
				else
				{
					InstanceArrayItems(array, type, newIndices);
				}
			}
		}

		public static object GetRandomObject(Type type)
		{
			if (type == null)
			{
				throw new ArgumentNullException(nameof(type));
			}

			if (type.IsArray)
			{
				var elementType = type.GetElementType();
				if (elementType == null)
				{
					throw new ArgumentException("Cannot get elementType of array " + type.FullName);
				}

				// Every dimension gets DefaultArrayLength, so a two-dimensional request yields 5x5
				// = 25 random elements.
				var rank = type.GetArrayRank();
				var length = new int[rank];
				for (var i = 0; i < rank; i++)
				{
					length[i] = DefaultArrayLength;
				}

				var array = Array.CreateInstance(elementType, length);
				InstanceArrayItems(array, elementType, null);
				return array;
			}

			if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Nullable<>))
			{
				// About one nullable in ten comes back null; otherwise the underlying type is
				// generated by the checks below.
				if (IsTrue(DefaultPercentageNullableNullOccurrence))
				{
					return null;
				}

				type = type.GetGenericArguments()[0];
			}

			if (typeof(Enum).IsAssignableFrom(type))
			{
				return GetRandomEnum(type);
			}

			if (type == typeof(bool))
			{
				return GetRandomBoolean();
			}

			if (type == typeof(string))
			{
				return GetRandomString();
			}

			if (type == typeof(decimal))
			{
				return GetRandomDecimal();
			}

			if (type == typeof(double))
			{
				return GetRandomDouble();
			}

			if (type == typeof(int))
			{
				return GetRandomInt32();
			}

			if (type == typeof(short))
			{
				return GetRandomInt16();
			}

			if (type == typeof(long))
			{
				return GetRandomInt64();
			}

			if (type == typeof(float))
			{
				return GetRandomSingle();
			}

			if (type == typeof(byte))
			{
				return GetRandomByte();
			}

			if (type == typeof(char))
			{
				return GetRandomChar();
			}

			if (type == typeof(DateTime))
			{
				return GetRandomDateTime();
			}

			if (type == typeof(DateTimeOffset))
			{
				return GetRandomDateTimeOffset();
			}

			if (type == typeof(TimeSpan))
			{
				return GetRandomTimeSpan();
			}

			if (type == typeof(Color))
			{
				return GetRandomColor();
			}

			if (type == typeof(sbyte))
			{
				return GetRandomSByte();
			}

			if (type == typeof(PublishInfo))
			{
				// The int argument binds GetRandomString(int), so the first value is 10 characters
				// long give or take 5.
				return new PublishInfo(GetRandomString(DefaultPercentageNullableNullOccurrence), GetRandomString());
			}

			if (type == typeof(Guid))
			{
				// Guid values come from Guid.NewGuid rather than from RandomHelper.
				return Guid.NewGuid();
			}

			// Any type not matched above is rejected, including value types without a branch of
			// their own.
			throw new NotImplementedException("GetRandomObject of type " + type.FullName + " is not implemented");
		}

		/// <summary>
		/// Gets a random item in the list.
		/// Return default if the list is null or empty.
		/// </summary>
		public static T GetRandomItem<T>(IList<T> list, int startIndex, int length)
		{
			if (list == null || list.Count == 0 || startIndex >= list.Count)
			{
				return default(T);
			}

			if (length < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(length), "Has to be a non negative value");
			}

			// The window is clipped to the end of the list; a length of 0 leaves the lower and
			// upper bounds equal, which the default helper rejects with ArgumentException.
			var max = Math.Min(list.Count, startIndex + length);
			var no = GetRandomInt32(startIndex, max);
			return list[no];
		}

		/// <summary>
		/// Gets a random item in the list.
		/// Return default if the list is null or empty.
		/// </summary>
		public static T GetRandomItem<T>(IList<T> list)
		{
			if (list == null || list.Count == 0)
			{
				return default(T);
			}
			return GetRandomItem(list, 0, list.Count);
		}

		/// <summary>
		/// Gets a random item in the list.
		/// Return default if the list is null or empty.
		/// </summary>
		public static object GetRandomItem(IList list, int startIndex, int length)
		{
			if (list == null || list.Count == 0 || startIndex >= list.Count)
			{
				return null;
			}

			if (length < 0)
			{
				throw new ArgumentOutOfRangeException(nameof(length), "Has to be a non negative value");
			}

			var max = Math.Min(list.Count, startIndex + length);
			var no = GetRandomInt32(startIndex, max);
			return list[no];
		}

		/// <summary>
		/// Gets a random item in the list.
		/// Return default if the list is null or empty.
		/// </summary>
		public static object GetRandomItem(IList list)
		{
			if (list == null || list.Count == 0)
			{
				return null;
			}
			return GetRandomItem(list, 0, list.Count);
		}

		/// <summary>
		/// Gets a random char from the string.
		/// throw ArgumentException if string is empty
		/// </summary>
		public static char GetRandomItem(string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				throw new ArgumentException("Cannot get a random char in a null or empty string");
			}

			var index = GetRandomInt32(s.Length);
			return s[index];
		}

		/// <summary>
		/// Gets a number of unique random items in the list.
		/// </summary>
		public static IList<T> GetRandomItems<T>(IList<T> items, int no)
		{
			if (items == null)
			{
				throw new ArgumentNullException(nameof(items));
			}

			if (no > items.Count)
			{
				throw new ArgumentException($"Cannot get {no} items from a collection with only {items.Count} items.");
			}

			var result = new List<T>();
			// Draws indices until no distinct items are collected, skipping any item already in
			// the result by Equals; a no of 0 returns an empty list.
			while (result.Count < no)
			{
				var index = GetRandomInt32(items.Count);
				var item = items[index];
				if (!result.Contains(item))
				{
					result.Add(item);
				}
			}

			return result;
		}

		public static IList<T> Random<T>(this IList<T> list, int count)
		{
			return GetRandomItems(list, count);
		}

		public static TReturn Random<TItem, TReturn>(this IList<TItem> list, Func<TItem, TReturn> func)
		{
			// Unlike GetRandomItem, an empty list throws here instead of returning default.
			if (list.Count == 0)
			{
				throw new ArgumentException("Cannot select a random item on an empty list");
			}

			var randomIndex = GetRandomInt32(list.Count);
			var randomItem = list[randomIndex];

			return func(randomItem);
		}

		public static T Random<T>(this IList<T> list)
		{
			if (list.Count == 0)
			{
				throw new ArgumentException("Cannot select a random item on an empty list");
			}

			var randomIndex = GetRandomInt32(list.Count);
			return list[randomIndex];
		}

		public static IList<TReturn> Random<TItem, TReturn>(this IList<TItem> list, int count, Func<TItem, TReturn> func)
		{
			if (list.Count == 0)
			{
				throw new ArgumentException("Cannot select a random item on an empty list");
			}

			return GetRandomItems(list, count).Select(func).ToList();
		}

		public static DateTime GetRandomDateTime(DateTime minDate, DateTime maxDate)
		{
			if (minDate >= maxDate)
			{
				throw new ArgumentOutOfRangeException(nameof(minDate), "minDate must be less than maxDate");
			}

			// minDate is inclusive and maxDate exclusive, since both pass straight to the ranged
			// Int64 draw.
			return new DateTime(GetRandomInt64(minDate.Ticks, maxDate.Ticks));
		}

		public static string GetRandomString(int? exactLength)
		{
			if (exactLength == null)
			{
				return null;
			}

			if (exactLength.Value == 0)
			{
				return String.Empty;
			}

			// Up to 10000 characters are drawn one by one at exactly that length, because delta 0
			// turns off the spread.
			if (exactLength.Value <= 10000)
			{
				return GetRandomString(exactLength.Value, 0);
			}

			var sb = new StringBuilder(exactLength.Value);
			// Longer strings repeat one chunk of length / 10000 characters and trim the last copy:
			// 25000 gives a 2-character chunk repeated 12500 times.
			var s = GetRandomString(exactLength.Value / 10000, 0);
			while (sb.Length < exactLength.Value)
			{
				if (sb.Length + s.Length < exactLength.Value)
				{
					sb.Append(s);
				}
				else
				{
					var delta = s.Substring(0, exactLength.Value - sb.Length);
					sb.Append(delta);
				}
			}

			return sb.ToString();
		}
	}

	/// <summary>
	/// Default IRandomHelper, backed by one cryptographic generator shared by all instances.
	/// </summary>
	internal class RngRandomHelper : IRandomHelper
	{
		private static readonly RandomNumberGenerator Rng = new RNGCryptoServiceProvider();

		public int Next(int maxValue)
		{
			return Next(0, maxValue);
		}

		public int Next(int minValue, int maxValue)
		{
			if (maxValue <= minValue)
			{
				throw new ArgumentException($"{nameof(maxValue)} must be greater than {nameof(minValue)}", nameof(maxValue));
			}

			// The span is widened to long so that int.MinValue to int.MaxValue does not overflow,
			// and since NextDouble stays below 1 the result stays under maxValue. For Next(0, 2),
			// doubles below 0.5 give 0 and the rest give 1.
			return (int)(minValue + ((long)maxValue - minValue) * NextDouble());
		}

		public double NextDouble()
		{
			var num = uint.MaxValue;
			// uint.MaxValue is excluded, so the result is between 0 (inclusive) and 1 (exclusive)
			while (num == uint.MaxValue)
			{
				// Four random bytes read as a uint give 2^32 equally likely values before the
				// reroll.
				var randomBytes = new byte[4];
				Rng.GetBytes(randomBytes);
				num = BitConverter.ToUInt32(randomBytes, 0);
			}
			return num / (double)uint.MaxValue;
		}
	}
}
