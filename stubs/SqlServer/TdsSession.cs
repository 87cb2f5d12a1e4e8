// Stands in for Microsoft SQL Server: one client connection speaking TDS 7.4 (no encryption).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed class TdsSession : IResultSink
    {
        const string ServerName = "QUASARO-SQL";
        readonly TcpClient _client;
        readonly NetworkStream _stream;
        readonly DatabaseStore _store;
        readonly short _spid;
        int _packetSize = 4096;
        byte _packetId;
        Engine _engine;
        TdsWriter _out;
        bool _inProc;
        string _loginDatabase = "master";
        int _curCmd;

        public TdsSession(TcpClient client, DatabaseStore store, short spid)
        {
            _client = client; _stream = client.GetStream(); _store = store; _spid = spid;
        }

        public void Run()
        {
            try
            {
                while (true)
                {
                    var msg = ReadMessage(out var type, out var status);
                    if (msg == null) break;
                    if ((status & 0x18) != 0 && _engine != null) _engine.ResetConnection((status & 0x10) != 0);
                    _out = new TdsWriter();
                    switch (type)
                    {
                        case 0x12: PreLogin(); break;
                        case 0x10: Login(msg); break;
                        case 0x01: SqlBatch(msg); break;
                        case 0x03: Rpc(msg); break;
                        case 0x0E: TransactionManager(msg); break;
                        case 0x07: BulkLoad(msg); break;
                        case 0x06: _out.Done(0xFD, 0x20, 0, 0); break;
                        default: throw new InvalidDataException("Unsupported TDS packet type " + type);
                    }
                    Send(_out);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (Exception e) { Console.Error.WriteLine("session " + _spid + ": " + e); }
            finally
            {
                _engine?.Dispose();
                _client.Close();
            }
        }

        byte[] ReadMessage(out byte type, out byte firstStatus)
        {
            type = 0; firstStatus = 0;
            var ms = new MemoryStream();
            var header = new byte[8];
            var first = true;
            while (true)
            {
                if (!ReadExactly(header, 8)) return null;
                if (first) { type = header[0]; firstStatus = header[1]; first = false; }
                var len = (header[2] << 8) | header[3];
                var body = new byte[len - 8];
                if (!ReadExactly(body, body.Length)) return null;
                ms.Write(body, 0, body.Length);
                if ((header[1] & 0x01) != 0) break;
            }
            return ms.ToArray();
        }

        bool ReadExactly(byte[] b, int n)
        {
            var off = 0;
            while (off < n)
            {
                var r = _stream.Read(b, off, n - off);
                if (r <= 0) return false;
                off += r;
            }
            return true;
        }

        void Send(TdsWriter w)
        {
            var data = w.Buf.ToArray();
            var max = _packetSize - 8;
            var off = 0;
            var output = new MemoryStream();
            do
            {
                var n = Math.Min(max, data.Length - off);
                var last = off + n >= data.Length;
                output.WriteByte(0x04); output.WriteByte((byte)(last ? 0x01 : 0x00));
                output.WriteByte((byte)((n + 8) >> 8)); output.WriteByte((byte)(n + 8));
                output.WriteByte((byte)(_spid >> 8)); output.WriteByte((byte)_spid);
                output.WriteByte(++_packetId); output.WriteByte(0);
                output.Write(data, off, n);
                off += n;
            } while (off < data.Length);
            var bytes = output.ToArray();
            _stream.Write(bytes, 0, bytes.Length);
        }

        void PreLogin()
        {
            // VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS
            var opts = new List<(byte, byte[])>
            {
                (0, new byte[] { 13, 0, 0x0F, 0xA1, 0, 0 }),
                (1, new byte[] { 2 }),
                (2, new byte[] { 0 }),
                (3, new byte[0]),
                (4, new byte[] { 0 }),
            };
            var offset = opts.Count * 5 + 1;
            foreach (var (tok, data) in opts)
            {
                _out.Byte(tok); _out.Byte(offset >> 8); _out.Byte(offset); _out.Byte(data.Length >> 8); _out.Byte(data.Length);
                offset += data.Length;
            }
            _out.Byte(0xFF);
            foreach (var (_, data) in opts) _out.Bytes(data);
        }

        void Login(byte[] m)
        {
            var r = new TdsReader(m);
            var requested = BitConverter.ToInt32(m, 8);
            if (requested >= 512 && requested <= 32767) _packetSize = requested;
            string Field(int at) { var off = BitConverter.ToUInt16(m, at); var len = BitConverter.ToUInt16(m, at + 2); return Encoding.Unicode.GetString(m, off, len * 2); }
            var db = Field(68);
            if (!string.IsNullOrEmpty(db)) _loginDatabase = db;
            try
            {
                _engine = new Engine(_store, _loginDatabase, this, _spid);
            }
            catch (SqlServerException e)
            {
                _out.Message(true, e.Number, 1, e.Class, e.Message, ServerName, 1);
                _out.Done(0xFD, 0x02, 0, 0);
                return;
            }
            _out.EnvChangeString(1, _loginDatabase, "master");
            _out.EnvChangeString(2, "us_english", "");
            _out.EnvChange(7, TdsWriter.Collation, new byte[0]);
            var ack = new TdsWriter();
            ack.Byte(1); ack.Bytes(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            ack.BVarChar("Microsoft SQL Server"); ack.Byte(13); ack.Byte(0); ack.Byte(0x0F); ack.Byte(0xA1);
            _out.Byte(0xAD); _out.UShort((int)ack.Buf.Length); _out.Bytes(ack.Buf.ToArray());
            _out.EnvChangeString(4, _packetSize.ToString(), "4096");
            _out.Done(0xFD, 0, 0, 0);
        }

        static int SkipAllHeaders(byte[] m)
        {
            if (m.Length < 4) return 0;
            var total = BitConverter.ToInt32(m, 0);
            return total >= 4 && total <= m.Length && total < 1000 ? total : 0;
        }

        void SqlBatch(byte[] m)
        {
            var start = SkipAllHeaders(m);
            var sql = Encoding.Unicode.GetString(m, start, m.Length - start);
            _inProc = false;
            Run(() => _engine.ExecuteBatch(sql, null), 0xFD);
        }

        void Run(Action action, byte doneToken)
        {
            try
            {
                action();
                _out.Done(doneToken, 0, 0, 0);
            }
            catch (SqlServerException e)
            {
                _out.Message(true, e.Number, 1, e.Class, e.Message, ServerName, 1);
                _out.Done(doneToken, 0x02, 0, 0);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("session " + _spid + ": " + e);
                _out.Message(true, 50000, 1, 16, e.Message, ServerName, 1);
                _out.Done(doneToken, 0x02, 0, 0);
            }
        }

        void Rpc(byte[] m)
        {
            var r = new TdsReader(m, SkipAllHeaders(m));
            // a batch of RPCs (SqlCommandSet) is separated by 0xFF (or 0x80); each gets its own DONEPROC, all but the last with DONE_MORE
            while (!r.Eof)
            {
                var nameLen = r.UShort();
                string proc;
                if (nameLen == 0xFFFF)
                {
                    var id = r.UShort();
                    proc = id switch { 10 => "sp_executesql", 11 => "sp_prepare", 12 => "sp_execute", 13 => "sp_prepexec", 15 => "sp_unprepare", _ => "sp_procid_" + id };
                }
                else proc = r.Ucs2(nameLen);
                r.UShort(); // option flags
                var pars = new List<RpcParam>();
                var more = false;
                while (!r.Eof)
                {
                    var b = r.Byte();
                    if (b == 0x80 || b == 0xFF) { more = !r.Eof; break; }
                    r.Pos--;
                    var p = new RpcParam { Name = r.BVarChar() };
                    var status = r.Byte();
                    p.Output = (status & 0x01) != 0;
                    var w = r.TypeInfo();
                    p.Type = w.Sql;
                    p.Value = w.Token == 0x23 || w.Token == 0x63 || w.Token == 0x22 ? r.RpcTextValue(w) : r.Value(w);
                    pars.Add(p);
                }
                RpcCall(proc, pars, more ? (ushort)0x01 : (ushort)0);
                if (!more) break;
            }
        }

        void RpcCall(string proc, List<RpcParam> pars, ushort doneMore)
        {
            _inProc = true;
            var outputs = new List<RpcParam>();
            var returnStatus = 0;
            try
            {
                returnStatus = _engine.ExecuteRpc(proc, pars, outputs);
                _out.Byte(0x79); _out.Int(returnStatus);
                var ordinal = 0;
                foreach (var p in outputs)
                {
                    _out.Byte(0xAC); _out.UShort(pars.IndexOf(p) >= 0 ? pars.IndexOf(p) : ordinal++);
                    _out.BVarChar(p.Name); _out.Byte(0x01); _out.Int(0); _out.UShort(0x01);
                    var t = ResultType(p.Type);
                    _out.TypeInfo(t); _out.Value(t, ValueConvert.ToClr(p.Value, t));
                }
                _out.Done(0xFE, doneMore, 0, 0);
            }
            catch (SqlServerException e)
            {
                _out.Message(true, e.Number, 1, e.Class, e.Message, ServerName, 1);
                _out.Done(0xFE, (ushort)(0x02 | doneMore), 0, 0);
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("session " + _spid + ": " + e);
                _out.Message(true, 50000, 1, 16, e.Message, ServerName, 1);
                _out.Done(0xFE, (ushort)(0x02 | doneMore), 0, 0);
            }
        }

        static SqlType ResultType(SqlType t)
        {
            if (t == null) return SqlType.Of(SqlKind.NVarChar, -1);
            if (t.Kind == SqlKind.Variant) return SqlType.Of(SqlKind.NVarChar, 4000);
            return t;
        }

        void TransactionManager(byte[] m)
        {
            var r = new TdsReader(m, SkipAllHeaders(m));
            var req = r.UShort();
            _inProc = false;
            Run(() =>
            {
                switch (req)
                {
                    case 5: // begin
                        r.Byte(); var name = r.Eof ? "" : r.BVarChar();
                        _engine.BeginTransaction(name);
                        break;
                    case 7: // commit
                    case 8: // rollback
                    {
                        var n = r.Eof ? "" : r.BVarChar();
                        var flags = r.Eof ? (byte)0 : r.Byte();
                        if (req == 7) _engine.CommitTransaction(n); else _engine.RollbackTransaction(n);
                        if ((flags & 0x01) != 0) { r.Byte(); _engine.BeginTransaction(r.Eof ? "" : r.BVarChar()); }
                        break;
                    }
                    case 9: _engine.SaveTransaction(r.BVarChar()); break;
                    case 0: // DTC address: none
                        _out.Byte(0x81); _out.UShort(1); _out.Int(0); _out.UShort(1); _out.TypeInfo(SqlType.Of(SqlKind.VarBinary, 255)); _out.BVarChar("");
                        _out.Byte(0xD1); _out.UShort(0);
                        break;
                    default:
                        throw new SqlServerException(8509, 16, "Distributed transactions are not supported by this server.");
                }
            }, 0xFD);
        }

        void BulkLoad(byte[] m)
        {
            _inProc = false;
            Run(() =>
            {
                var r = new TdsReader(m);
                if (r.Byte() != 0x81) throw new SqlServerException(4801, 16, "Bulk load data was expected but not sent.");
                var count = r.UShort();
                var cols = new List<(string, TdsReader.WireType)>();
                for (var i = 0; i < count; i++)
                {
                    r.Int(); r.UShort();
                    var w = r.TypeInfo();
                    r.SkipTableName(w);
                    cols.Add((r.BVarChar(), w));
                }
                var rows = new List<object[]>();
                while (!r.Eof)
                {
                    var tok = r.Byte();
                    if (tok != 0xD1) break;
                    var row = new object[count];
                    for (var i = 0; i < count; i++) row[i] = r.Value(cols[i].Item2);
                    rows.Add(row);
                }
                var n = _engine.BulkInsert(cols.ConvertAll(c => c.Item1), cols.ConvertAll(c => c.Item2.Sql), rows);
                _out.Done(0xFD, 0x10, 0, n);
            }, 0xFD);
        }

        // IResultSink
        public void ResultSet(List<Column> columns, List<object[]> rows)
        {
            _out.Byte(0x81); _out.UShort(columns.Count);
            foreach (var c in columns)
            {
                _out.Int(0);
                var flags = 0x01 | (c.Type.ReadOnly ? 0 : 0x08) | (c.Type.Identity ? 0x10 : 0);
                _out.UShort(flags);
                _out.TypeInfo(c.Type);
                _out.BVarChar(c.Name);
            }
            foreach (var row in rows)
            {
                _out.Byte(0xD1);
                for (var i = 0; i < columns.Count; i++) _out.Value(columns[i].Type, row[i]);
            }
            _out.Done(_inProc ? (byte)0xFF : (byte)0xFD, 0x11, 0xC1, rows.Count);
        }

        public void RowCount(long n, bool nocount)
        {
            _out.Done(_inProc ? (byte)0xFF : (byte)0xFD, nocount ? 0x01 : 0x11, 0xC3, n);
        }

        public void Info(string message) => _out.Message(false, 0, 1, 0, message, ServerName, 1);

        public void TransactionBegan(long descriptor) => _out.EnvChange(8, BitConverter.GetBytes(descriptor), new byte[0]);

        public void TransactionEnded(long descriptor, bool committed) =>
            _out.EnvChange(committed ? 9 : 10, new byte[0], BitConverter.GetBytes(descriptor));

        public void DatabaseChanged(string newDb, string oldDb) => _out.EnvChangeString(1, newDb, oldDb);
    }

    public interface IResultSink
    {
        void ResultSet(List<Column> columns, List<object[]> rows);
        void RowCount(long n, bool nocount);
        void Info(string message);
        void TransactionBegan(long descriptor);
        void TransactionEnded(long descriptor, bool committed);
        void DatabaseChanged(string newDb, string oldDb);
    }

    public sealed class Column { public string Name; public SqlType Type; }

    public sealed class RpcParam { public string Name; public bool Output; public SqlType Type; public object Value; }

    public sealed class SqlServerException : Exception
    {
        public readonly int Number; public readonly byte Class;
        public SqlServerException(int number, byte cls, string message) : base(message) { Number = number; Class = cls; }
    }
}
