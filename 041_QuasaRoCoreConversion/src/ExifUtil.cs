/*
 * Reads and writes EXIF property items on System.Drawing bitmaps as raw byte arrays. ToLogString
 * turns a tag's bytes into text for logging, while SetOrAddExifTag uses DataLength to size a new
 * tag, TypedValue to encode the value and SetPropertyValue to copy those bytes into the tag buffer
 * before writing it back to the bitmap. Multi-byte numbers go through BitConverter, so they follow
 * the host machine's byte order.
 */
using Leadtools;
using System;
using System.Collections.Generic;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;

namespace QuasaRo.Core.Conversion
{
    public static class ExifUtil
    {
        public static List<string> GetExifTagStrings(this System.Drawing.Bitmap bitmap)
        {
            return bitmap.PropertyItems.Select(ToLogString).ToList();
        }

        public static string ToLogString(PropertyItem item)
        {
            return ToLogString(item.Id, (ExifDataTypes)item.Type, item.Value);
        }

        public static string ToLogString(int tagId, ExifDataTypes type, byte[] value)
        {
            // For example, tag id 274 of type Short with bytes {1, 0} on a little-endian machine
            // gives "0x112 [Short] = 1".
            return $"0x{tagId:X} [{type}] = {ToLogString(type, value)}";
        }

        public static string ToLogString(this ExifDataTypes type, byte[] value)
        {
            // Checked before the switch, so even unknown types throw on a null value.
            if (value == null)
            {
                throw new ArgumentNullException( "Argument value can not be NULL!!");
            }

            switch (type)
            {
                case ExifDataTypes.Ascii:
                    // ASCII decodes the whole array, while the numeric cases below read only the
                    // first value at offset 0 and ignore any further values.
                    return Encoding.ASCII.GetString(value);
                case ExifDataTypes.UByte:
                case ExifDataTypes.Byte:
                    return value[0].ToString();
                case ExifDataTypes.Short:
                    return BitConverter.ToInt16(value, 0).ToString();
                case ExifDataTypes.UShort:
                    return BitConverter.ToUInt16(value, 0).ToString();
                case ExifDataTypes.Long:
                    return BitConverter.ToInt32(value, 0).ToString();
                case ExifDataTypes.ULong:
                    return BitConverter.ToUInt32(value, 0).ToString();
                case ExifDataTypes.Single:
                    // "##.000" keeps three decimals and drops a leading zero, so 1.5 prints as
                    // "1.500" and 0.25 as ".250".
                    return BitConverter.ToSingle(value, 0).ToString("##.000");
                case ExifDataTypes.Rational:
                    // A rational is two 32-bit integers, numerator at offset 0 and denominator at
                    // offset 4, printed as for example "3 / 4".
                    var r = new RasterMetadataRational(BitConverter.ToInt32(value, 0), BitConverter.ToInt32(value, 4));
                    return $"{r.Numerator} / {r.Denominator}";
                case ExifDataTypes.URational:
                    var u = new RasterMetadataURational(BitConverter.ToUInt32(value, 0), BitConverter.ToUInt32(value, 4));
                    return $"{u.Numerator} / {u.Denominator}";
                case ExifDataTypes.Double:
                    return BitConverter.ToDouble(value, 0).ToString("##.000");
                default:
                    return "?";

            }
        }

        public static void SetOrAddExifTag(this System.Drawing.Bitmap bitmap, int tagId, ExifDataTypes type, object value)
        {
            var tag = bitmap.PropertyItems.FirstOrDefault(i => i.Id == tagId);
            // An existing tag keeps its current buffer, so a new value longer than that buffer
            // makes the Array.Copy in SetPropertyValue throw before SetPropertyItem runs.
            if (tag == null)
            {
                // The instance is created without running a constructor, and its fields are then
                // filled in by hand.
                tag = (PropertyItem)FormatterServices.GetUninitializedObject(typeof(PropertyItem));
                tag.Type = (short)type;
                tag.Id = tagId;
                tag.Len = type.DataLength(value);

                // Allocate space
                tag.Value = new byte[tag.Len];
            }

            // Set tag value
            SetPropertyValue(tag.Value, type, value);
            bitmap.SetPropertyItem(tag);
        }

        public static int DataLength(this ExifDataTypes type, object value)
        {
            switch (type)
            {
                case ExifDataTypes.Ascii:
                    // The string's character count is used with no terminating zero added; a
                    // non-string value counts as length 0.
                    return (value as string)?.Length ?? 0;
                case ExifDataTypes.UByte:
                case ExifDataTypes.Byte:
                    return 1;
                case ExifDataTypes.UShort:
                case ExifDataTypes.Short:
                    return 2;
                case ExifDataTypes.ULong:
                case ExifDataTypes.Long:
                case ExifDataTypes.Single:
                    return 4;
                case ExifDataTypes.URational:
                case ExifDataTypes.Rational:
                case ExifDataTypes.Double:
                    return 8;
                // Unknown types report length 0, so nothing is copied for them.
                default: return 0;
            }
        }

        public static byte[] TypedValue(this ExifDataTypes type, object value)
        {
            if (value == null)
            {
                throw new ArgumentNullException("Argument value can not be NULL!!");
            }

            switch (type)
            {
                case ExifDataTypes.Ascii:
                    return Encoding.ASCII.GetBytes(value.ToString());
                case ExifDataTypes.UByte:
                case ExifDataTypes.Byte:
                    // A byte is encoded as a two-byte short, but SetPropertyValue copies only the
                    // one byte DataLength reports, so just the first of the two is kept.
                    return BitConverter.GetBytes((short)Convert.ToByte(value));
                case ExifDataTypes.Short:
                    return BitConverter.GetBytes(Convert.ToInt16(value));
                case ExifDataTypes.UShort:
                    return BitConverter.GetBytes(Convert.ToUInt16(value));
                case ExifDataTypes.Long:
                    return BitConverter.GetBytes(Convert.ToInt32(value));
                case ExifDataTypes.ULong:
                    return BitConverter.GetBytes(Convert.ToUInt32(value));
                case ExifDataTypes.Single:
                    return BitConverter.GetBytes(Convert.ToSingle(value));
                case ExifDataTypes.Rational:
                    // The value must already be a RasterMetadataRational; the cast throws for any
                    // other type.
                    return GetBytes((RasterMetadataRational)value);
                case ExifDataTypes.URational:
                    return GetBytes((RasterMetadataURational)value);
                case ExifDataTypes.Double:
                    return BitConverter.GetBytes(Convert.ToDouble(value));
                default:
                    // A null result makes the Array.Copy in SetPropertyValue throw for unknown
                    // types.
                    return null;
            }
        }


        public static void SetPropertyValue(this byte[] buffer, ExifDataTypes type, object value)
        {
            // Copy data into buffer
            Array.Copy(TypedValue(type, value), buffer, type.DataLength(value));
        }

        public static byte[] GetBytes(this RasterMetadataRational rational)
        {
            // Numerator bytes are followed by denominator bytes, giving the 8 bytes DataLength
            // reports for rationals.
            var res = TypedValue(ExifDataTypes.Long, rational.Numerator).ToList();
            res.AddRange(TypedValue(ExifDataTypes.Long, rational.Denominator));
            return res.ToArray();
        }

        public static byte[] GetBytes(this RasterMetadataURational rational)
        {
            var res = TypedValue(ExifDataTypes.ULong, rational.Numerator).ToList();
            res.AddRange(TypedValue(ExifDataTypes.ULong, rational.Denominator));
            return res.ToArray();
        }
    }
}
