// Stands in for Microsoft SQL Server: TDS type descriptions, and reading/writing typed values on the wire.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace QuasaRo.Stubs.SqlServer
{
    public enum SqlKind { Int, BigInt, SmallInt, TinyInt, Bit, NVarChar, VarChar, NChar, Char, VarBinary, Binary, DateTime, SmallDateTime, DateTime2, Date, Time, DateTimeOffset, Guid, Decimal, Money, Float, Real, Xml, Variant }

    /// <summary>A SQL Server column or parameter type.</summary>
    public sealed class SqlType
    {
        public SqlKind Kind;
        public int Length;      // characters/bytes; -1 = max
        public byte Precision = 18, Scale;
        public bool Identity, ReadOnly;

        public static SqlType Of(SqlKind k, int len = 0) => new SqlType { Kind = k, Length = len };

        public bool IsString => Kind == SqlKind.NVarChar || Kind == SqlKind.VarChar || Kind == SqlKind.NChar || Kind == SqlKind.Char || Kind == SqlKind.Xml;

        /// <summary>Parses a T-SQL type name such as "nvarchar(50)", "[decimal](19, 9)", "int".</summary>
        public static SqlType Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            var t = text.Replace("[", "").Replace("]", "").Replace("\"", "").Trim().ToLowerInvariant();
            string name = t, args = null;
            var p = t.IndexOf('(');
            if (p >= 0) { name = t.Substring(0, p).Trim(); args = t.Substring(p + 1).TrimEnd(')', ' '); }
            var sp = name.IndexOf(' ');
            if (sp > 0) name = name.Substring(0, sp);
            int len = 0; byte prec = 18, scale = 0;
            if (args != null)
            {
                var parts = args.Split(',');
                if (parts[0].Trim() == "max") len = -1; else int.TryParse(parts[0].Trim(), out len);
                if (len > 0) prec = (byte)Math.Min(38, len);
                if (parts.Length > 1) byte.TryParse(parts[1].Trim(), out scale);
            }
            SqlType r;
            switch (name)
            {
                case "int": case "integer": case "int4": r = Of(SqlKind.Int); break;
                case "bigint": case "int8": r = Of(SqlKind.BigInt); break;
                case "smallint": r = Of(SqlKind.SmallInt); break;
                case "tinyint": r = Of(SqlKind.TinyInt); break;
                case "bit": case "boolean": r = Of(SqlKind.Bit); break;
                case "nvarchar": case "sysname": r = Of(SqlKind.NVarChar, name == "sysname" ? 128 : (args == null ? 4000 : len)); break;
                case "varchar": r = Of(SqlKind.VarChar, args == null ? 8000 : len); break;
                case "nchar": r = Of(SqlKind.NChar, args == null ? 1 : len); break;
                case "char": r = Of(SqlKind.Char, args == null ? 1 : len); break;
                case "ntext": case "text": case "clob": r = Of(SqlKind.NVarChar, -1); break;
                case "xml": r = Of(SqlKind.NVarChar, -1); break;
                case "varbinary": r = Of(SqlKind.VarBinary, args == null ? 8000 : len); break;
                case "image": case "blob": r = Of(SqlKind.VarBinary, -1); break;
                case "binary": r = Of(SqlKind.Binary, args == null ? 1 : len); break;
                case "rowversion": case "timestamp": r = Of(SqlKind.Binary, 8); r.ReadOnly = true; break;
                case "datetime": r = Of(SqlKind.DateTime); break;
                case "smalldatetime": r = Of(SqlKind.SmallDateTime); break;
                case "datetime2": r = Of(SqlKind.DateTime2); r.Scale = args == null ? (byte)7 : (byte)len; break;
                case "date": r = Of(SqlKind.Date); break;
                case "time": r = Of(SqlKind.Time); r.Scale = args == null ? (byte)7 : (byte)len; break;
                case "datetimeoffset": r = Of(SqlKind.DateTimeOffset); r.Scale = args == null ? (byte)7 : (byte)len; break;
                case "uniqueidentifier": r = Of(SqlKind.Guid); break;
                case "decimal": case "numeric":
                    r = Of(SqlKind.Decimal); r.Precision = args == null ? (byte)18 : prec; r.Scale = scale; break;
                case "money": case "smallmoney": r = Of(SqlKind.Money); break;
                case "float": case "double": case "real" when false: r = Of(SqlKind.Float); break;
                case "real": r = Of(SqlKind.Real); break;
                case "sql_variant": r = Of(SqlKind.NVarChar, 4000); break;
                default: return null;
            }
            return r;
        }

        /// <summary>The type name SQLite keeps for a column of this type.</summary>
        public string ToSqlText()
        {
            switch (Kind)
            {
                case SqlKind.NVarChar: return Length < 0 ? "nvarchar(max)" : $"nvarchar({Length})";
                case SqlKind.VarChar: return Length < 0 ? "varchar(max)" : $"varchar({Length})";
                case SqlKind.NChar: return $"nchar({Length})";
                case SqlKind.Char: return $"char({Length})";
                case SqlKind.VarBinary: return Length < 0 ? "varbinary(max)" : $"varbinary({Length})";
                case SqlKind.Binary: return $"binary({Length})";
                case SqlKind.Decimal: return $"decimal({Precision},{Scale})";
                case SqlKind.DateTime2: return "datetime2";
                case SqlKind.Guid: return "uniqueidentifier";
                default: return Kind.ToString().ToLowerInvariant();
            }
        }

        public override string ToString() => ToSqlText();
    }

    /// <summary>Reads TDS TYPE_INFO and values from a client message (RPC parameters, bulk load rows).</summary>
    public sealed class TdsReader
    {
        readonly byte[] _b; public int Pos; readonly int _end;
        public TdsReader(byte[] b, int pos = 0, int end = -1) { _b = b; Pos = pos; _end = end < 0 ? b.Length : end; }
        public bool Eof => Pos >= _end;
        public byte Byte() => _b[Pos++];
        public ushort UShort() { var v = BitConverter.ToUInt16(_b, Pos); Pos += 2; return v; }
        public int Int() { var v = BitConverter.ToInt32(_b, Pos); Pos += 4; return v; }
        public uint UInt() { var v = BitConverter.ToUInt32(_b, Pos); Pos += 4; return v; }
        public long Long() { var v = BitConverter.ToInt64(_b, Pos); Pos += 8; return v; }
        public ulong ULong() { var v = BitConverter.ToUInt64(_b, Pos); Pos += 8; return v; }
        public byte[] Bytes(int n) { var r = new byte[n]; Buffer.BlockCopy(_b, Pos, r, 0, n); Pos += n; return r; }
        public string Ucs2(int chars) { var s = Encoding.Unicode.GetString(_b, Pos, chars * 2); Pos += chars * 2; return s; }
        public string BVarChar() => Ucs2(Byte());
        public string UsVarChar() => Ucs2(UShort());

        /// <summary>Wire form of a type as read from TYPE_INFO.</summary>
        public sealed class WireType { public byte Token; public int MaxLen; public byte Prec, Scale; public bool Plp; public SqlType Sql; }

        public WireType TypeInfo()
        {
            var w = new WireType { Token = Byte() };
            switch (w.Token)
            {
                case 0x30: w.MaxLen = 1; w.Sql = SqlType.Of(SqlKind.TinyInt); break;
                case 0x32: w.MaxLen = 1; w.Sql = SqlType.Of(SqlKind.Bit); break;
                case 0x34: w.MaxLen = 2; w.Sql = SqlType.Of(SqlKind.SmallInt); break;
                case 0x38: w.MaxLen = 4; w.Sql = SqlType.Of(SqlKind.Int); break;
                case 0x7F: w.MaxLen = 8; w.Sql = SqlType.Of(SqlKind.BigInt); break;
                case 0x3A: w.MaxLen = 4; w.Sql = SqlType.Of(SqlKind.SmallDateTime); break;
                case 0x3D: w.MaxLen = 8; w.Sql = SqlType.Of(SqlKind.DateTime); break;
                case 0x3B: w.MaxLen = 4; w.Sql = SqlType.Of(SqlKind.Real); break;
                case 0x3E: w.MaxLen = 8; w.Sql = SqlType.Of(SqlKind.Float); break;
                case 0x3C: w.MaxLen = 8; w.Sql = SqlType.Of(SqlKind.Money); break;
                case 0x7A: w.MaxLen = 4; w.Sql = SqlType.Of(SqlKind.Money); break;
                case 0x1F: w.MaxLen = 0; w.Sql = SqlType.Of(SqlKind.Int); break; // NULLTYPE
                case 0x26: w.MaxLen = Byte(); w.Sql = SqlType.Of(w.MaxLen == 1 ? SqlKind.TinyInt : w.MaxLen == 2 ? SqlKind.SmallInt : w.MaxLen == 4 ? SqlKind.Int : SqlKind.BigInt); break;
                case 0x68: w.MaxLen = Byte(); w.Sql = SqlType.Of(SqlKind.Bit); break;
                case 0x6D: w.MaxLen = Byte(); w.Sql = SqlType.Of(w.MaxLen == 4 ? SqlKind.Real : SqlKind.Float); break;
                case 0x6E: w.MaxLen = Byte(); w.Sql = SqlType.Of(SqlKind.Money); break;
                case 0x6F: w.MaxLen = Byte(); w.Sql = SqlType.Of(w.MaxLen == 4 ? SqlKind.SmallDateTime : SqlKind.DateTime); break;
                case 0x24: w.MaxLen = Byte(); w.Sql = SqlType.Of(SqlKind.Guid); break;
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                    w.MaxLen = Byte(); w.Prec = Byte(); w.Scale = Byte();
                    w.Sql = SqlType.Of(SqlKind.Decimal); w.Sql.Precision = w.Prec; w.Sql.Scale = w.Scale; break;
                case 0x28: w.Sql = SqlType.Of(SqlKind.Date); break;
                case 0x29: case 0x2A: case 0x2B:
                    w.Scale = Byte();
                    w.Sql = SqlType.Of(w.Token == 0x29 ? SqlKind.Time : w.Token == 0x2A ? SqlKind.DateTime2 : SqlKind.DateTimeOffset); w.Sql.Scale = w.Scale; break;
                case 0xA7: case 0xAF: case 0xE7: case 0xEF:
                    w.MaxLen = UShort(); Bytes(5);
                    w.Plp = w.MaxLen == 0xFFFF;
                    var k = w.Token == 0xA7 ? SqlKind.VarChar : w.Token == 0xAF ? SqlKind.Char : w.Token == 0xE7 ? SqlKind.NVarChar : SqlKind.NChar;
                    w.Sql = SqlType.Of(k, w.Plp ? -1 : (k == SqlKind.NVarChar || k == SqlKind.NChar ? w.MaxLen / 2 : w.MaxLen)); break;
                case 0xA5: case 0xAD:
                    w.MaxLen = UShort(); w.Plp = w.MaxLen == 0xFFFF;
                    w.Sql = SqlType.Of(w.Token == 0xA5 ? SqlKind.VarBinary : SqlKind.Binary, w.Plp ? -1 : w.MaxLen); break;
                case 0x23: case 0x63: case 0x22: // TEXT, NTEXT, IMAGE
                    w.MaxLen = Int();
                    if (w.Token != 0x22) Bytes(5);
                    w.Sql = SqlType.Of(w.Token == 0x22 ? SqlKind.VarBinary : SqlKind.NVarChar, -1);
                    break;
                case 0xF1: // XML
                    if (Byte() != 0) { BVarChar(); BVarChar(); UsVarChar(); }
                    w.Plp = true; w.Sql = SqlType.Of(SqlKind.NVarChar, -1); break;
                case 0x62: w.MaxLen = Int(); w.Sql = SqlType.Of(SqlKind.Variant); break;
                default: throw new InvalidDataException("Unsupported TDS type 0x" + w.Token.ToString("X2"));
            }
            return w;
        }

        /// <summary>RPC parameters carry TEXT/NTEXT/IMAGE as a 4-byte length and the bytes, without the text pointer rows have.</summary>
        public object RpcTextValue(WireType w)
        {
            var n = Int(); if (n == -1) return null;
            var raw = Bytes(n);
            if (w.Token == 0x22) return raw;
            return w.Token == 0x23 ? Encoding.Latin1.GetString(raw) : Encoding.Unicode.GetString(raw);
        }

        /// <summary>Skips the table name that COLMETADATA carries for TEXT/NTEXT/IMAGE columns.</summary>
        public void SkipTableName(WireType w)
        {
            if (w.Token != 0x23 && w.Token != 0x63 && w.Token != 0x22) return;
            var parts = Byte();
            for (var i = 0; i < parts; i++) UsVarChar();
        }

        byte[] Plp()
        {
            var total = ULong();
            if (total == ulong.MaxValue) return null;
            var ms = new MemoryStream();
            while (true)
            {
                var n = (int)UInt();
                if (n == 0) break;
                ms.Write(_b, Pos, n); Pos += n;
            }
            return ms.ToArray();
        }

        /// <summary>Reads one value of the given wire type; returns null for NULL.</summary>
        public object Value(WireType w)
        {
            byte[] raw;
            switch (w.Token)
            {
                case 0x30: return Byte();
                case 0x32: return Byte() != 0;
                case 0x34: return (short)UShort();
                case 0x38: return Int();
                case 0x7F: return Long();
                case 0x1F: return null;
                case 0x3A: case 0x3D: case 0x3B: case 0x3E: case 0x3C: case 0x7A:
                    return Fixed(w.Token, Bytes(w.MaxLen));
                case 0x26: case 0x68: case 0x6D: case 0x6E: case 0x6F: case 0x24:
                {
                    var n = Byte(); if (n == 0) return null;
                    raw = Bytes(n);
                    switch (w.Token)
                    {
                        case 0x26: return n == 1 ? (object)raw[0] : n == 2 ? (object)BitConverter.ToInt16(raw, 0) : n == 4 ? (object)BitConverter.ToInt32(raw, 0) : BitConverter.ToInt64(raw, 0);
                        case 0x68: return raw[0] != 0;
                        case 0x6D: return n == 4 ? (object)BitConverter.ToSingle(raw, 0) : BitConverter.ToDouble(raw, 0);
                        case 0x6E: return Fixed(n == 4 ? (byte)0x7A : (byte)0x3C, raw);
                        case 0x6F: return Fixed(n == 4 ? (byte)0x3A : (byte)0x3D, raw);
                        default: return new Guid(raw);
                    }
                }
                case 0x6A: case 0x6C: case 0x37: case 0x3F:
                {
                    var n = Byte(); if (n == 0) return null;
                    raw = Bytes(n);
                    var mag = new System.Numerics.BigInteger(raw.AsSpan(1, n - 1), true, false);
                    var v = (decimal)mag / (decimal)Math.Pow(10, w.Scale);
                    return raw[0] == 1 ? v : -v;
                }
                case 0x28: { var n = Byte(); if (n == 0) return null; return new DateTime(1, 1, 1).AddDays(Int3()); }
                case 0x29: case 0x2A: case 0x2B:
                {
                    var n = Byte(); if (n == 0) return null;
                    var tlen = w.Scale <= 2 ? 3 : w.Scale <= 4 ? 4 : 5;
                    var tb = new byte[8]; Buffer.BlockCopy(_b, Pos, tb, 0, tlen); Pos += tlen;
                    var ticks = BitConverter.ToInt64(tb, 0) * (long)Math.Pow(10, 7 - w.Scale);
                    if (w.Token == 0x29) return new TimeSpan(ticks);
                    var dt = new DateTime(1, 1, 1).AddDays(Int3()).AddTicks(ticks);
                    if (w.Token == 0x2A) return dt;
                    var off = (short)UShort();
                    return new DateTimeOffset(dt.AddMinutes(off).Ticks, TimeSpan.FromMinutes(off));
                }
                case 0xA7: case 0xAF: case 0xE7: case 0xEF: case 0xA5: case 0xAD: case 0xF1:
                {
                    if (w.Plp) raw = Plp();
                    else { var n = UShort(); if (n == 0xFFFF) return null; raw = Bytes(n); }
                    if (raw == null) return null;
                    if (w.Token == 0xA5 || w.Token == 0xAD) return raw;
                    if (w.Token == 0xA7 || w.Token == 0xAF) return Encoding.Latin1.GetString(raw);
                    return Encoding.Unicode.GetString(raw);
                }
                case 0x23: case 0x63: case 0x22:
                {
                    var tp = Byte(); if (tp == 0) return null;
                    Bytes(tp); Bytes(8);
                    var n = Int(); raw = Bytes(n);
                    if (w.Token == 0x22) return raw;
                    return w.Token == 0x23 ? Encoding.Latin1.GetString(raw) : Encoding.Unicode.GetString(raw);
                }
                case 0x62:
                {
                    var n = Int(); if (n == 0) return null;
                    var end = Pos + n;
                    var baseType = Byte(); var propBytes = Byte();
                    var props = Bytes(propBytes);
                    var data = Bytes(end - Pos);
                    switch (baseType)
                    {
                        case 0xE7: case 0xEF: return Encoding.Unicode.GetString(data);
                        case 0xA7: case 0xAF: return Encoding.Latin1.GetString(data);
                        case 0xA5: case 0xAD: return data;
                        case 0x30: return data[0];
                        case 0x32: return data[0] != 0;
                        case 0x34: return BitConverter.ToInt16(data, 0);
                        case 0x38: return BitConverter.ToInt32(data, 0);
                        case 0x7F: return BitConverter.ToInt64(data, 0);
                        case 0x3E: return BitConverter.ToDouble(data, 0);
                        case 0x24: return new Guid(data);
                        default: return Fixed(baseType, data);
                    }
                }
            }
            throw new InvalidDataException("Unsupported TDS type 0x" + w.Token.ToString("X2"));
        }

        int Int3() { var v = _b[Pos] | (_b[Pos + 1] << 8) | (_b[Pos + 2] << 16); Pos += 3; return v; }

        static object Fixed(byte token, byte[] raw)
        {
            switch (token)
            {
                case 0x3A: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToUInt16(raw, 0)).AddMinutes(BitConverter.ToUInt16(raw, 2));
                // 1/300 s ticks to whole milliseconds, as SqlClient's SqlDateTime does: a value read back compares equal
                case 0x3D: return new DateTime(1900, 1, 1).AddDays(BitConverter.ToInt32(raw, 0)).AddMilliseconds((long)(BitConverter.ToUInt32(raw, 4) / 0.3 + 0.5));
                case 0x3B: return BitConverter.ToSingle(raw, 0);
                case 0x3E: return BitConverter.ToDouble(raw, 0);
                case 0x7A: return BitConverter.ToInt32(raw, 0) / 10000m;
                case 0x3C: return (((long)BitConverter.ToInt32(raw, 0) << 32) | BitConverter.ToUInt32(raw, 4)) / 10000m;
            }
            return null;
        }
    }

    /// <summary>Writes TDS tokens into a growing buffer.</summary>
    public sealed class TdsWriter
    {
        public readonly MemoryStream Buf = new MemoryStream();
        public static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        public void Byte(int b) => Buf.WriteByte((byte)b);
        public void UShort(int v) { Byte(v); Byte(v >> 8); }
        public void Int(int v) => Buf.Write(BitConverter.GetBytes(v));
        public void Long(long v) => Buf.Write(BitConverter.GetBytes(v));
        public void Bytes(byte[] b) => Buf.Write(b);
        public void BVarChar(string s) { s ??= ""; Byte(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }
        public void UsVarChar(string s) { s ??= ""; UShort(s.Length); Bytes(Encoding.Unicode.GetBytes(s)); }

        public void Done(byte token, int status, int curCmd, long rows) { Byte(token); UShort(status); UShort(curCmd); Long(rows); }

        public void Message(bool error, int number, byte state, byte cls, string text, string server, int line)
        {
            var body = new TdsWriter();
            body.Int(number); body.Byte(state); body.Byte(cls); body.UsVarChar(text); body.BVarChar(server); body.BVarChar(""); body.Int(line);
            Byte(error ? 0xAA : 0xAB); UShort((int)body.Buf.Length); Bytes(body.Buf.ToArray());
        }

        public void EnvChange(int type, byte[] newVal, byte[] oldVal)
        {
            Byte(0xE3); UShort(1 + 1 + newVal.Length + 1 + oldVal.Length); Byte(type);
            Byte(newVal.Length); Bytes(newVal); Byte(oldVal.Length); Bytes(oldVal);
        }

        public void EnvChangeString(int type, string newVal, string oldVal)
        {
            var n = Encoding.Unicode.GetBytes(newVal); var o = Encoding.Unicode.GetBytes(oldVal ?? "");
            Byte(0xE3); UShort(1 + 1 + n.Length + 1 + o.Length); Byte(type);
            Byte(newVal.Length); Bytes(n); Byte((oldVal ?? "").Length); Bytes(o);
        }

        public void TypeInfo(SqlType t)
        {
            switch (t.Kind)
            {
                case SqlKind.TinyInt: Byte(0x26); Byte(1); break;
                case SqlKind.SmallInt: Byte(0x26); Byte(2); break;
                case SqlKind.Int: Byte(0x26); Byte(4); break;
                case SqlKind.BigInt: Byte(0x26); Byte(8); break;
                case SqlKind.Bit: Byte(0x68); Byte(1); break;
                case SqlKind.Float: Byte(0x6D); Byte(8); break;
                case SqlKind.Real: Byte(0x6D); Byte(4); break;
                case SqlKind.Money: Byte(0x6E); Byte(8); break;
                case SqlKind.DateTime: Byte(0x6F); Byte(8); break;
                case SqlKind.SmallDateTime: Byte(0x6F); Byte(4); break;
                case SqlKind.Guid: Byte(0x24); Byte(16); break;
                case SqlKind.Decimal: Byte(0x6A); Byte(17); Byte(t.Precision); Byte(t.Scale); break;
                case SqlKind.Date: Byte(0x28); break;
                case SqlKind.Time: Byte(0x29); Byte(7); break;
                case SqlKind.DateTime2: Byte(0x2A); Byte(7); break;
                case SqlKind.DateTimeOffset: Byte(0x2B); Byte(7); break;
                case SqlKind.VarChar: case SqlKind.NVarChar: case SqlKind.Xml: case SqlKind.Variant:
                    Byte(0xE7); UShort(t.Length < 0 || t.Length > 4000 ? 0xFFFF : Math.Max(1, t.Length) * 2); Bytes(Collation); break;
                case SqlKind.Char: case SqlKind.NChar:
                    Byte(0xEF); UShort(Math.Max(1, Math.Min(4000, t.Length)) * 2); Bytes(Collation); break;
                case SqlKind.VarBinary: Byte(0xA5); UShort(t.Length < 0 || t.Length > 8000 ? 0xFFFF : Math.Max(1, t.Length)); break;
                case SqlKind.Binary: Byte(0xAD); UShort(Math.Max(1, t.Length)); break;
            }
        }

        static bool IsPlp(SqlType t) =>
            (t.Kind == SqlKind.NVarChar || t.Kind == SqlKind.VarChar || t.Kind == SqlKind.Xml || t.Kind == SqlKind.Variant) && (t.Length < 0 || t.Length > 4000)
            || t.Kind == SqlKind.VarBinary && (t.Length < 0 || t.Length > 8000);

        public void Value(SqlType t, object v)
        {
            if (v == null || v is DBNull)
            {
                if (IsPlp(t)) { Long(-1); return; }
                switch (t.Kind)
                {
                    case SqlKind.VarChar: case SqlKind.NVarChar: case SqlKind.Char: case SqlKind.NChar: case SqlKind.VarBinary: case SqlKind.Binary: case SqlKind.Variant:
                        UShort(0xFFFF); return;
                    default: Byte(0); return;
                }
            }
            switch (t.Kind)
            {
                case SqlKind.TinyInt: Byte(1); Byte(Convert.ToByte(v, CultureInfo.InvariantCulture)); break;
                case SqlKind.SmallInt: Byte(2); UShort(Convert.ToInt16(v, CultureInfo.InvariantCulture)); break;
                case SqlKind.Int: Byte(4); Int(Convert.ToInt32(v, CultureInfo.InvariantCulture)); break;
                case SqlKind.BigInt: Byte(8); Long(Convert.ToInt64(v, CultureInfo.InvariantCulture)); break;
                case SqlKind.Bit: Byte(1); Byte((bool)v ? 1 : 0); break;
                case SqlKind.Float: Byte(8); Bytes(BitConverter.GetBytes(Convert.ToDouble(v, CultureInfo.InvariantCulture))); break;
                case SqlKind.Real: Byte(4); Bytes(BitConverter.GetBytes(Convert.ToSingle(v, CultureInfo.InvariantCulture))); break;
                case SqlKind.Money:
                {
                    var m = (long)Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture) * 10000m);
                    Byte(8); Int((int)(m >> 32)); Int((int)m); break;
                }
                case SqlKind.DateTime:
                {
                    var d = (DateTime)v; var days = (int)(d.Date - new DateTime(1900, 1, 1)).TotalDays;
                    Byte(8); Int(days); Int((int)Math.Round((d - d.Date).Ticks * 300.0 / 10000000)); break;
                }
                case SqlKind.SmallDateTime:
                {
                    var d = (DateTime)v; Byte(4); UShort((int)(d.Date - new DateTime(1900, 1, 1)).TotalDays); UShort((int)(d - d.Date).TotalMinutes); break;
                }
                case SqlKind.Guid: Byte(16); Bytes(((Guid)v).ToByteArray()); break;
                case SqlKind.Decimal:
                {
                    var dv = Math.Round(Convert.ToDecimal(v, CultureInfo.InvariantCulture), t.Scale);
                    var mag = new System.Numerics.BigInteger(Math.Abs(dv) * (decimal)Math.Pow(10, t.Scale));
                    var mb = mag.ToByteArray(); var buf = new byte[16]; Buffer.BlockCopy(mb, 0, buf, 0, Math.Min(16, mb.Length));
                    Byte(17); Byte(dv < 0 ? 0 : 1); Bytes(buf); break;
                }
                case SqlKind.Date: Byte(3); Days3((DateTime)v); break;
                case SqlKind.Time: Byte(5); Time5(((TimeSpan)v).Ticks, 7); break;
                case SqlKind.DateTime2: { var d = (DateTime)v; Byte(8); Time5(d.TimeOfDay.Ticks, 7); Days3(d); break; }
                case SqlKind.DateTimeOffset:
                {
                    var d = (DateTimeOffset)v; var u = d.UtcDateTime;
                    Byte(10); Time5(u.TimeOfDay.Ticks, 7); Days3(u); UShort((short)d.Offset.TotalMinutes); break;
                }
                case SqlKind.VarChar: case SqlKind.NVarChar: case SqlKind.Char: case SqlKind.NChar: case SqlKind.Xml: case SqlKind.Variant:
                {
                    var b = Encoding.Unicode.GetBytes((string)v);
                    if (IsPlp(t)) Plp(b); else { UShort(b.Length); Bytes(b); }
                    break;
                }
                case SqlKind.VarBinary: case SqlKind.Binary:
                {
                    var b = (byte[])v;
                    if (IsPlp(t)) Plp(b); else { UShort(b.Length); Bytes(b); }
                    break;
                }
            }
        }

        void Plp(byte[] b)
        {
            Long(b.Length);
            if (b.Length > 0) { Int(b.Length); Bytes(b); }
            Int(0);
        }

        void Days3(DateTime d) { var days = (int)(d.Date - DateTime.MinValue).TotalDays; Byte(days); Byte(days >> 8); Byte(days >> 16); }
        void Time5(long ticks, byte scale)
        {
            // we always announce 5 bytes worth of time for scale 7; for other scales the length shrinks
            var units = ticks / (long)Math.Pow(10, 7 - scale);
            var n = scale <= 2 ? 3 : scale <= 4 ? 4 : 5;
            var bytes = BitConverter.GetBytes(units);
            // fix length byte written by caller: callers write 8/10/5 for scale>=5
            Buf.Write(bytes, 0, n);
        }
    }
}
