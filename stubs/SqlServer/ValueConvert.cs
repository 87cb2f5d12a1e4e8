// Stands in for Microsoft SQL Server: converts values between TDS (CLR) form and SQLite storage form.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace QuasaRo.Stubs.SqlServer
{
    public static class ValueConvert
    {
        public const string DateFormat = "yyyy-MM-dd HH:mm:ss.fffffff";
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static readonly Regex DateLike = new Regex(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\.\d{7}$");

        public static object ToSqlite(object v)
        {
            switch (v)
            {
                case null: return null;
                case DBNull _: return null;
                case bool b: return b ? 1L : 0L;
                case byte _: case sbyte _: case short _: case ushort _: case int _: case uint _: case long _: return Convert.ToInt64(v, Inv);
                case ulong u: return (long)u;
                case float f: return (double)f;
                case double d: return d;
                case decimal m: return m == Math.Truncate(m) && Math.Abs(m) < long.MaxValue ? (object)(long)m : (double)m;
                case string s: return s;
                case char c: return c.ToString();
                case byte[] bytes: return bytes;
                case Guid g: return g.ToString("D").ToUpperInvariant();
                case DateTime dt: return dt.ToString(DateFormat, Inv);
                case DateTimeOffset dto: return dto.ToString(DateFormat + " zzz", Inv);
                case TimeSpan ts: return ts.ToString("c", Inv);
            }
            return Convert.ToString(v, Inv);
        }

        public static string ToText(object v) => v switch
        {
            null => null,
            double d => d.ToString("R", Inv),
            byte[] b => "0x" + Convert.ToHexString(b),
            _ => Convert.ToString(v, Inv)
        };

        public static bool ToBool(object v) => v switch
        {
            long l => l != 0,
            double d => d != 0,
            string s => s.Equals("true", StringComparison.OrdinalIgnoreCase) || (long.TryParse(s.Trim(), out var n) && n != 0),
            _ => false
        };

        public static DateTime ToDateTime(object v)
        {
            switch (v)
            {
                case string s:
                    if (DateTime.TryParse(s, Inv, DateTimeStyles.None, out var d)) return d;
                    if (DateTimeOffset.TryParse(s, Inv, DateTimeStyles.None, out var o)) return o.DateTime;
                    throw new SqlServerException(241, 16, "Conversion failed when converting date and/or time from character string.");
                case long l: return new DateTime(1900, 1, 1).AddDays(l);
                case double db: return new DateTime(1900, 1, 1).AddDays(db);
            }
            throw new SqlServerException(241, 16, "Conversion failed when converting date and/or time from character string.");
        }

        /// <summary>Converts a SQLite value to the CLR value the TDS writer needs for the given type.</summary>
        public static object ToClr(object v, SqlType t)
        {
            if (v == null || v is DBNull) return null;
            try
            {
                switch (t.Kind)
                {
                    case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt:
                        if (v is string s0)
                        {
                            if (long.TryParse(s0.Trim(), NumberStyles.Integer, Inv, out var n)) return n;
                            throw new SqlServerException(245, 16, $"Conversion failed when converting the nvarchar value '{s0}' to data type int.");
                        }
                        if (v is double dd) return (long)dd;
                        return Convert.ToInt64(v, Inv);
                    case SqlKind.Bit: return ToBool(v);
                    case SqlKind.Float: case SqlKind.Real: return Convert.ToDouble(v is byte[]? 0 : v, Inv);
                    case SqlKind.Decimal: case SqlKind.Money: return Convert.ToDecimal(v, Inv);
                    case SqlKind.NVarChar: case SqlKind.VarChar: case SqlKind.NChar: case SqlKind.Char: case SqlKind.Xml: case SqlKind.Variant:
                        return ToText(v);
                    case SqlKind.VarBinary: case SqlKind.Binary:
                        return v is byte[] b ? b : v is string s1 ? Encoding.UTF8.GetBytes(s1) : BitConverter.GetBytes(Convert.ToInt64(v, Inv));
                    case SqlKind.DateTime: case SqlKind.SmallDateTime: case SqlKind.DateTime2: return ToDateTime(v);
                    case SqlKind.Date: return ToDateTime(v).Date;
                    case SqlKind.DateTimeOffset:
                        return v is string s2 && DateTimeOffset.TryParse(s2, Inv, DateTimeStyles.AssumeUniversal, out var o) ? o : new DateTimeOffset(ToDateTime(v), TimeSpan.Zero);
                    case SqlKind.Time: return v is string s3 ? TimeSpan.Parse(s3, Inv) : TimeSpan.Zero;
                    case SqlKind.Guid:
                        if (v is byte[] g && g.Length == 16) return new Guid(g);
                        if (Guid.TryParse(Convert.ToString(v, Inv), out var gg)) return gg;
                        throw new SqlServerException(8169, 16, "Conversion failed when converting from a character string to uniqueidentifier.");
                }
            }
            catch (FormatException) { throw new SqlServerException(245, 16, $"Conversion failed when converting the value '{v}' to data type {t}."); }
            catch (InvalidCastException) { throw new SqlServerException(245, 16, $"Conversion failed when converting the value '{v}' to data type {t}."); }
            return v;
        }

        /// <summary>Type of an expression column taken from its values.</summary>
        public static SqlType Infer(IEnumerable<object> values)
        {
            SqlType r = null;
            foreach (var v in values)
            {
                if (v == null) continue;
                switch (v)
                {
                    case long l:
                        if (r == null || r.Kind == SqlKind.Int) r = SqlType.Of(l >= int.MinValue && l <= int.MaxValue ? SqlKind.Int : SqlKind.BigInt);
                        else if (r.Kind == SqlKind.Float) { }
                        break;
                    case double _: if (r == null || r.Kind == SqlKind.Int || r.Kind == SqlKind.BigInt) r = SqlType.Of(SqlKind.Float); break;
                    case string s:
                        if (r == null && DateLike.IsMatch(s)) r = SqlType.Of(SqlKind.DateTime2);
                        else if (r == null || r.Kind != SqlKind.NVarChar && !(r.Kind == SqlKind.DateTime2 && DateLike.IsMatch(s))) r = SqlType.Of(SqlKind.NVarChar, -1);
                        break;
                    case byte[] _: r = SqlType.Of(SqlKind.VarBinary, -1); break;
                }
            }
            return r ?? SqlType.Of(SqlKind.Int);
        }
    }
}
