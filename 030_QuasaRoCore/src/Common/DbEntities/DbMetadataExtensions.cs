/*
 * Converts the value of one DbMetadata into another whose declared type may differ. TryAssignValue
 * picks a helper by the target's MetadataType, and each helper then branches on the source's
 * MetadataType. Every helper except the string one first resets target.Value to a default: false
 * for booleans, null for integers, decimals and dates. The reset is why a false return still
 * leaves the target in a known state. Source types a helper has no branch for return false.
 * Parsing uses the caller's IFormatProvider, except where invariant culture is fixed.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities;

public static class DbMetadataExtensions
{
    /// <summary>
    /// Any target type other than the five listed returns false without touching target.Value;
    /// String and LongString targets share one path.
    /// </summary>
    public static bool TryAssignValue(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = target.MetadataDefinition.MetadataType;
        switch (metadataType)
        {
            case MetadataTypes.Boolean:
                return target.TryAssignAsBool(source, provider);
            case MetadataTypes.DateTime:
                return target.TryAssignAsDateTime(source, provider);
            case MetadataTypes.Decimal:
                return target.TryAssignAsDecimal(source, provider);
            case MetadataTypes.Integer:
                return target.TryAssignAsInt(source, provider);
            case MetadataTypes.LongString:
            case MetadataTypes.String:
                return target.TryAssignAsString(source, provider);
            default:
                return false;
        }
    }

    public static bool TryAssignAsString(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = target.MetadataDefinition.MetadataType;
        // A DateTime source is always written as year-first, zero-padded, 24-hour invariant text,
        // whatever provider is passed. A null date gives a null string, and the method still
        // returns true.
        if (source.MetadataDefinition.MetadataType == MetadataTypes.DateTime)
        {
            target.Value = ((DateTime?)source.Value)?.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        }
        else
        {
            string text = Convert.ToString(source.Value, provider);
            // Only String targets are cut to 250 characters, so a 300-character source keeps its
            // first 250 and a LongString target keeps all 300.
            if (text != null && text.Length > 250 && metadataType == MetadataTypes.String)
            {
                text = text.Substring(0, 250);
            }
            target.Value = text;
        }
        return true;
    }

    public static bool TryAssignAsBool(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = source.MetadataDefinition.MetadataType;
        // Preset so every false return below leaves the target holding false.
        target.Value = false;
        switch (metadataType)
        {
            case MetadataTypes.Boolean:
                target.Value = source.Value;
                return true;
            case MetadataTypes.Decimal:
            {
                // A null decimal reads as 0 and becomes false. Negatives are rejected, and any
                // positive value, even 0.5, becomes true.
                decimal decimalValue = ((decimal?)source.Value).GetValueOrDefault();
                if (decimalValue < decimal.Zero)
                {
                    return false;
                }
                target.Value = decimalValue > decimal.Zero;
                return true;
            }
            case MetadataTypes.Integer:
            {
                // Same rule as for decimals: 0 or null gives false, 7 gives true, and -1 returns
                // false.
                int value = ((int?)source.Value).GetValueOrDefault();
                if (value < 0)
                {
                    return false;
                }
                target.Value = value > 0;
                return true;
            }
            case MetadataTypes.String:
            case MetadataTypes.LongString:
            {
                string text = Convert.ToString(source.Value, provider);
                // bool.TryParse accepts "true" and "false" in any letter case. Text it rejects is
                // then checked for "on" or "off", also case-insensitively, so "ON" becomes true.
                if (bool.TryParse(text, out var result))
                {
                    target.Value = result;
                    return true;
                }
                if (string.IsNullOrEmpty(text))
                {
                    return false;
                }
                if (text.ToLower().Equals("on"))
                {
                    target.Value = true;
                    return true;
                }
                if (text.ToLower().Equals("off"))
                {
                    target.Value = false;
                    return true;
                }
                return false;
            }
            default:
                return false;
        }
    }

    public static bool TryAssignAsInt(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = source.MetadataDefinition.MetadataType;
        // Preset so that a null source bool or decimal still returns true with a null target.
        target.Value = null;
        switch (metadataType)
        {
            case MetadataTypes.Boolean:
            {
                bool? boolValue = (bool?)source.Value;
                if (boolValue.HasValue)
                {
                    target.Value = (boolValue.Value ? 1 : 0);
                }
                break;
            }
            case MetadataTypes.Decimal:
            {
                decimal? decimalValue = (decimal?)source.Value;
                if (decimalValue.HasValue)
                {
                    // The cast drops the fraction toward zero, so 3.9 gives 3 and -3.9 gives -3. A
                    // decimal outside the Int32 range throws OverflowException rather than
                    // returning false.
                    target.Value = (int)decimalValue.Value;
                }
                break;
            }
            case MetadataTypes.Integer:
                target.Value = source.Value;
                break;
            case MetadataTypes.String:
            case MetadataTypes.LongString:
            {
                string text = Convert.ToString(source.Value, provider);
                // NumberStyles.Any admits signs, thousands separators and currency symbols. A
                // fraction passes only if it is zero, so "12.0" gives 12 while "12.5" falls
                // through to the regex below.
                if (int.TryParse(text, NumberStyles.Any, provider, out var result))
                {
                    target.Value = result;
                    break;
                }
                if (!string.IsNullOrEmpty(text))
                {
                    // The fallback takes a leading optional minus and digit run and ignores the
                    // rest: "12.5" gives 12, "42px" gives 42, "-7 items" gives -7, and "abc"
                    // returns false.
                    Regex regex = new Regex("^([\\-]?[0-9]+)\\D*.*");
                    Match match = regex.Match(text);
                    if (!match.Success)
                    {
                        return false;
                    }
                    // A digit run too large for Int32 makes Convert.ToInt32 throw
                    // OverflowException instead of returning false.
                    target.Value = Convert.ToInt32(match.Groups[1].Value);
                    return true;
                }
                return false;
            }
            default:
                return false;
        }
        return true;
    }

    public static bool TryAssignAsDecimal(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = source.MetadataDefinition.MetadataType;
        // Only Decimal, Integer and string sources are accepted; booleans and dates return false
        // with a null target.
        target.Value = null;
        switch (metadataType)
        {
            case MetadataTypes.Decimal:
                target.Value = source.Value;
                break;
            case MetadataTypes.Integer:
            {
                int? intValue = (int?)source.Value;
                if (intValue.HasValue)
                {
                    target.Value = (decimal)intValue.Value;
                }
                break;
            }
            case MetadataTypes.LongString:
            case MetadataTypes.String:
                if (decimal.TryParse(Convert.ToString(source.Value, provider), NumberStyles.Any, provider, out var result))
                {
                    target.Value = result;
                    break;
                }
                return false;
            default:
                return false;
        }
        return true;
    }

    public static bool TryAssignAsDateTime(this DbMetadata target, DbMetadata source, IFormatProvider provider)
    {
        MetadataTypes metadataType = source.MetadataDefinition.MetadataType;
        target.Value = null;
        switch (metadataType)
        {
            case MetadataTypes.DateTime:
                target.Value = source.Value;
                break;
            case MetadataTypes.LongString:
            case MetadataTypes.String:
            {
                // A general invariant-culture parse is tried first. AdjustToUniversal converts
                // text that carries an offset to UTC.
                if (DateTime.TryParse(source.Value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var result))
                {
                    target.Value = result;
                    break;
                }
                // These exact patterns are tried only after the general parse fails. They add
                // colon-separated dates, compact eight-digit dates and two-digit-year forms. A
                // null source value fails both parses and returns false.
                string[] formats = new string[8] { "yyyy-MM-dd HH:mm:ss zzz", "yyyy:MM:ddTHH:mm:sszzz", "yyyy:MM:dd HH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-dd", "yyyyMMdd", "yy-MM-dd", "yyMMdd" };
                if (!DateTime.TryParseExact(source.Value?.ToString(), formats, provider ?? CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out var exactResult))
                {
                    return false;
                }
                target.Value = exactResult;
                break;
            }
            default:
                return false;
        }
        return true;
    }
}
