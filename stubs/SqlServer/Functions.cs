// Stands in for Microsoft SQL Server: T-SQL built-in functions registered on each SQLite connection.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;

namespace QuasaRo.Stubs.SqlServer
{
    public static class Functions
    {
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        static bool Null(object o) => o == null || o is DBNull;
        static string Now(bool utc) => (utc ? DateTime.UtcNow : DateTime.Now).ToString(ValueConvert.DateFormat, Inv);

        /// <summary>GETDATE()/GETUTCDATE() are datetime: 1/300 s ticks, which a client reads as whole milliseconds.</summary>
        static string NowDateTime(bool utc)
        {
            var t = utc ? DateTime.UtcNow : DateTime.Now;
            var ticks300 = Math.Round(t.TimeOfDay.TotalMilliseconds * 0.3);
            return t.Date.AddMilliseconds((long)(ticks300 / 0.3 + 0.5)).ToString(ValueConvert.DateFormat, Inv);
        }

        /// <summary>Object name as the database keeps it: brackets, database and dbo dropped, other schemas folded into the name.</summary>
        public static string ObjName(string s, HashSet<string> schemas)
        {
            if (s == null) return null;
            var parts = new List<string>();
            foreach (var tok in Tokenizer.Tokenize(s)) if (tok.IsIdent) parts.Add(tok.Text); else if (tok.Kind == TokKind.Dot && (parts.Count == 0 || s.Contains(".."))) { }
            var raw = s.Split('.').Select(p => p.Trim().Trim('[', ']', '"')).ToList();
            if (raw.Count >= 3) raw = raw.Skip(raw.Count - 2).ToList();
            if (raw.Count == 2)
            {
                if (raw[0] == "" || raw[0].Equals("dbo", StringComparison.OrdinalIgnoreCase)) return raw[1];
                return raw[0] + "." + raw[1];
            }
            return raw[0];
        }

        static string DateAdd(string part, long n, object d)
        {
            if (Null(d)) return null;
            var dt = ValueConvert.ToDateTime(d);
            switch (part)
            {
                case "year": case "yy": case "yyyy": dt = dt.AddYears((int)n); break;
                case "quarter": case "qq": case "q": dt = dt.AddMonths((int)n * 3); break;
                case "month": case "mm": case "m": dt = dt.AddMonths((int)n); break;
                case "week": case "wk": case "ww": dt = dt.AddDays(7 * n); break;
                case "day": case "dd": case "d": case "dayofyear": case "dy": case "y": case "weekday": case "dw": dt = dt.AddDays(n); break;
                case "hour": case "hh": dt = dt.AddHours(n); break;
                case "minute": case "mi": case "n": dt = dt.AddMinutes(n); break;
                case "second": case "ss": case "s": dt = dt.AddSeconds(n); break;
                case "millisecond": case "ms": dt = dt.AddMilliseconds(n); break;
                case "microsecond": case "mcs": dt = dt.AddTicks(n * 10); break;
                case "nanosecond": case "ns": dt = dt.AddTicks(n / 100); break;
            }
            return dt.ToString(ValueConvert.DateFormat, Inv);
        }

        static long DateDiff(string part, object a, object b)
        {
            var x = ValueConvert.ToDateTime(a); var y = ValueConvert.ToDateTime(b);
            switch (part)
            {
                case "year": case "yy": case "yyyy": return y.Year - x.Year;
                case "quarter": case "qq": case "q": return (y.Year - x.Year) * 4 + (y.Month - 1) / 3 - (x.Month - 1) / 3;
                case "month": case "mm": case "m": return (y.Year - x.Year) * 12 + y.Month - x.Month;
                case "week": case "wk": case "ww": return (long)Math.Floor((y.Date - x.Date).TotalDays / 7);
                case "day": case "dd": case "d": return (long)(y.Date - x.Date).TotalDays;
                case "hour": case "hh": return (long)(Trunc(y, TimeSpan.TicksPerHour) - Trunc(x, TimeSpan.TicksPerHour)) / TimeSpan.TicksPerHour;
                case "minute": case "mi": case "n": return (Trunc(y, TimeSpan.TicksPerMinute) - Trunc(x, TimeSpan.TicksPerMinute)) / TimeSpan.TicksPerMinute;
                case "second": case "ss": case "s": return (Trunc(y, TimeSpan.TicksPerSecond) - Trunc(x, TimeSpan.TicksPerSecond)) / TimeSpan.TicksPerSecond;
                case "millisecond": case "ms": return (Trunc(y, TimeSpan.TicksPerMillisecond) - Trunc(x, TimeSpan.TicksPerMillisecond)) / TimeSpan.TicksPerMillisecond;
                default: return (y - x).Ticks / 10;
            }
        }

        static long Trunc(DateTime d, long unit) => d.Ticks / unit * unit;

        static object DatePart(string part, object d)
        {
            if (Null(d)) return null;
            var dt = ValueConvert.ToDateTime(d);
            return part switch
            {
                "year" or "yy" or "yyyy" => dt.Year,
                "quarter" or "qq" or "q" => (dt.Month - 1) / 3 + 1,
                "month" or "mm" or "m" => dt.Month,
                "dayofyear" or "dy" or "y" => dt.DayOfYear,
                "day" or "dd" or "d" => dt.Day,
                "weekday" or "dw" => (int)dt.DayOfWeek + 1,
                "hour" or "hh" => dt.Hour,
                "minute" or "mi" or "n" => dt.Minute,
                "second" or "ss" or "s" => dt.Second,
                "millisecond" or "ms" => dt.Millisecond,
                _ => (object)0
            };
        }

        static string JsonValue(object json, object path)
        {
            if (Null(json) || Null(path)) return null;
            try
            {
                using var doc = JsonDocument.Parse((string)json);
                var el = doc.RootElement;
                var p = ((string)path).Trim();
                if (p.StartsWith("lax ")) p = p.Substring(4).Trim();
                if (p.StartsWith("strict ")) p = p.Substring(7).Trim();
                if (!p.StartsWith("$")) return null;
                var i = 1;
                while (i < p.Length)
                {
                    if (p[i] == '.')
                    {
                        i++;
                        string name;
                        if (i < p.Length && p[i] == '"') { var e = p.IndexOf('"', i + 1); name = p.Substring(i + 1, e - i - 1); i = e + 1; }
                        else { var st = i; while (i < p.Length && p[i] != '.' && p[i] != '[') i++; name = p.Substring(st, i - st); }
                        if (el.ValueKind != JsonValueKind.Object || !el.TryGetProperty(name, out el)) return null;
                    }
                    else if (p[i] == '[')
                    {
                        var e = p.IndexOf(']', i);
                        var idx = int.Parse(p.Substring(i + 1, e - i - 1), Inv);
                        if (el.ValueKind != JsonValueKind.Array || idx >= el.GetArrayLength()) return null;
                        el = el[idx]; i = e + 1;
                    }
                    else return null;
                }
                return el.ValueKind switch
                {
                    JsonValueKind.String => el.GetString(),
                    JsonValueKind.Number => el.GetRawText(),
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    _ => null
                };
            }
            catch (JsonException) { return null; }
        }

        public static void Register(SqliteConnection c, Engine engine)
        {
            c.CreateFunction("__getutcdate", () => NowDateTime(true), false);
            c.CreateFunction("__getdate", () => NowDateTime(false), false);
            c.CreateFunction("__sysutcdatetime", () => Now(true), false);
            c.CreateFunction("__sysdatetime", () => Now(false), false);
            c.CreateFunction("__sysdatetimeoffset", () => DateTimeOffset.Now.ToString(ValueConvert.DateFormat + " zzz", Inv), false);
            c.CreateFunction("__newid", () => Guid.NewGuid().ToString("D").ToUpperInvariant(), false);
            c.CreateFunction<object, object, string>("__json_value", JsonValue, true);
            c.CreateFunction<object, object, object>("__charindex", (a, b) => Null(a) || Null(b) ? null : (object)(long)(ValueConvert.ToText(b).IndexOf(ValueConvert.ToText(a), StringComparison.OrdinalIgnoreCase) + 1), true);
            c.CreateFunction<object, object, object, object>("__charindex", (a, b, s) => Null(a) || Null(b) ? null : (object)(long)(ValueConvert.ToText(b).IndexOf(ValueConvert.ToText(a), Math.Max(0, Convert.ToInt32(s) - 1), StringComparison.OrdinalIgnoreCase) + 1), true);
            c.CreateFunction<object, string>("__quotename", a => Null(a) ? null : "[" + ValueConvert.ToText(a).Replace("]", "]]") + "]", true);
            c.CreateFunction<object, string, string>("__quotename", (a, q) => Null(a) ? null : q == "'" ? "'" + ValueConvert.ToText(a).Replace("'", "''") + "'" : "[" + ValueConvert.ToText(a).Replace("]", "]]") + "]", true);
            c.CreateFunction<object, object, string>("__left", (s, n) => Null(s) || Null(n) ? null : new string(ValueConvert.ToText(s).Take(Convert.ToInt32(n)).ToArray()), true);
            c.CreateFunction<object, object, string>("__right", (s, n) => { if (Null(s) || Null(n)) return null; var t = ValueConvert.ToText(s); var k = Math.Min(t.Length, Convert.ToInt32(n)); return t.Substring(t.Length - k); }, true);
            c.CreateFunction<object, object>("__len", s => Null(s) ? null : (object)(long)ValueConvert.ToText(s).TrimEnd(' ').Length, true);
            c.CreateFunction<object, object>("__datalength", s => Null(s) ? null : s is byte[] b ? b.LongLength : s is string t ? (object)(long)(t.Length * 2) : 8L, true);
            c.CreateFunction<object, object>("__year", d => DatePart("year", d), true);
            c.CreateFunction<object, object>("__month", d => DatePart("month", d), true);
            c.CreateFunction<object, object>("__day", d => DatePart("day", d), true);
            c.CreateFunction<object, object>("__ceiling", d => Null(d) ? null : d is long ? d : (object)Math.Ceiling(Convert.ToDouble(d, Inv)), true);
            c.CreateFunction<object, object>("__floor", d => Null(d) ? null : d is long ? d : (object)Math.Floor(Convert.ToDouble(d, Inv)), true);
            c.CreateFunction<object, object, object>("__power", (a, b) => Null(a) || Null(b) ? null : (object)Math.Pow(Convert.ToDouble(a, Inv), Convert.ToDouble(b, Inv)), true);
            c.CreateFunction<object, string>("__space", n => Null(n) ? null : new string(' ', Convert.ToInt32(n)), true);
            c.CreateFunction<object, object, string>("__replicate", (s, n) => Null(s) || Null(n) ? null : string.Concat(Enumerable.Repeat(ValueConvert.ToText(s), Convert.ToInt32(n))), true);
            c.CreateFunction<object, object>("__str", n => Null(n) ? null : Convert.ToString(n, Inv).PadLeft(10), true);
            c.CreateFunction<string, object, object, string>("__dateadd", (p, n, d) => Null(n) ? null : DateAdd(p, Convert.ToInt64(n, Inv), d), true);
            c.CreateFunction<string, object, object, object>("__datediff", (p, a, b) => Null(a) || Null(b) ? null : (object)DateDiff(p, a, b), true);
            c.CreateFunction<string, object, object>("__datepart", (p, d) => DatePart(p, d), true);
            c.CreateFunction<object, object>("__eomonth", d => { if (Null(d)) return null; var x = ValueConvert.ToDateTime(d); return new DateTime(x.Year, x.Month, DateTime.DaysInMonth(x.Year, x.Month)).ToString(ValueConvert.DateFormat, Inv); }, true);
            c.CreateFunction<object, object>("__tobit", v => Null(v) ? null : (object)(ValueConvert.ToBool(v) ? 1L : 0L), true);
            c.CreateFunction<object, object>("__toint", v =>
            {
                if (Null(v)) return null;
                if (v is long) return v;
                if (v is double d) return (long)Math.Truncate(d);
                var s = ValueConvert.ToText(v).Trim();
                if (long.TryParse(s, NumberStyles.Integer, Inv, out var l)) return l;
                throw new SqliteException($"Conversion failed when converting the nvarchar value '{s}' to data type int.", 1);
            }, true);
            c.CreateFunction<object, string, object>("__todatetime", (v, kind) =>
            {
                if (Null(v)) return null;
                var d = ValueConvert.ToDateTime(v);
                if (kind == "Date") d = d.Date;
                return d.ToString(ValueConvert.DateFormat, Inv);
            }, true);
            c.CreateFunction<object, object>("__serverproperty", p => (ValueConvert.ToText(p) ?? "").ToLowerInvariant() switch
            {
                "engineedition" => 3L,
                "productversion" => "13.0.4001.0",
                "productlevel" => "SP1",
                "edition" => "Developer Edition (64-bit)",
                "servername" => "QUASARO-SQL",
                "machinename" => "QUASARO-SQL",
                "collation" => "SQL_Latin1_General_CP1_CI_AS",
                "ishadrenabled" => 0L,
                "isfulltextinstalled" => 0L,
                _ => null
            }, false);
            c.CreateFunction<object, string>("__objname", s => Null(s) ? null : ObjName(ValueConvert.ToText(s), engine.Schemas), false);
        }
    }
}
