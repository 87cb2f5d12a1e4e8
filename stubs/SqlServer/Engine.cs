// Stands in for Microsoft SQL Server: runs T-SQL batches of one session against a SQLite database.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Microsoft.Data.Sqlite;
using SQLitePCL;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed partial class Engine : IDisposable
    {
        public sealed class Var { public SqlType Type; public object Value; public bool IsTable; }
        public sealed class Scope { public Dictionary<string, Var> Vars = new Dictionary<string, Var>(StringComparer.OrdinalIgnoreCase); }
        sealed class Cursor { public List<Token> Query; public List<object[]> Rows; public int Pos; }
        sealed class ReturnSignal : Exception { public object Value; }
        sealed class BreakSignal : Exception { }
        sealed class ContinueSignal : Exception { }

        readonly DatabaseStore _store;
        readonly IResultSink _sink;
        readonly short _spid;
        readonly string _loginDb;
        string _db;
        SqliteConnection _conn;
        sqlite3 _h;
        Scope _scope = new Scope();
        readonly Dictionary<string, Cursor> _cursors = new Dictionary<string, Cursor>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _schemas = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        readonly Dictionary<string, SqlType> _columnTypes = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
        Translator _tr;
        int _tranCount;
        long _tranDescriptor;
        static long _descriptorSeed;
        long _rowCount, _identity, _lastRowid;
        Engine _host; // the session whose open transaction this one joined (BeginTransaction)
        int _fetchStatus = -1;
        SqlServerException _lastError;
        bool _nocount, _fmtonly;
        (string table, List<string> columns) _pendingBulk;

        public Engine(DatabaseStore store, string database, IResultSink sink, short spid)
        {
            _store = store; _sink = sink; _spid = spid; _loginDb = database;
            Open(database);
        }

        void Open(string database)
        {
            _conn?.Dispose();
            _db = database;
            _conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _store.FileFor(database), Pooling = false }.ToString());
            _conn.Open();
            _h = _conn.Handle;
            raw.sqlite3_busy_timeout(_h, 15000);
            Exec("PRAGMA journal_mode=WAL");
            Exec("PRAGMA foreign_keys=ON");
            Functions.Register(_conn, this);
            Exec("CREATE TABLE IF NOT EXISTS __tds_columns(tbl TEXT NOT NULL COLLATE NOCASE, col TEXT NOT NULL COLLATE NOCASE, type TEXT, PRIMARY KEY(tbl, col))");
            Exec("CREATE TABLE IF NOT EXISTS __schemas(name TEXT PRIMARY KEY COLLATE NOCASE)");
            Exec("CREATE TABLE IF NOT EXISTS __procs(name TEXT PRIMARY KEY COLLATE NOCASE, body TEXT)");
            SystemViews.Create(this);
            LoadMetadata();
            _tr = new Translator(IsTableVar, _schemas) { IsStringVar = IsStringVar };
        }

        void LoadMetadata()
        {
            _schemas.Clear(); _columnTypes.Clear();
            foreach (var r in Query("SELECT name FROM __schemas")) _schemas.Add((string)r[0]);
            foreach (var r in Query("SELECT tbl, col, type FROM __tds_columns"))
            {
                var st = SqlType.Parse((string)r[2]);
                if (st == null) continue;
                st.Identity = ((string)r[2]).IndexOf("IDENTITY", StringComparison.OrdinalIgnoreCase) >= 0;
                _columnTypes[r[0] + "|" + r[1]] = st;
            }
        }

        public void Dispose()
        {
            try { if (_tranCount > 0) Exec(RollbackSql); } catch { }
            _store.Writers.TryRemove(new KeyValuePair<string, Engine>(_store.FileFor(_db), this));
            _store.ReleaseAll(Owner(true)); _store.ReleaseAll(Owner(false));
            _conn?.Dispose();
        }

        string Owner(bool session) => (session ? "s:" : "t:") + _spid;

        public string DatabaseName => _db;

        bool IsTableVar(string name) => LookupVar(name)?.IsTable == true;
        bool IsStringVar(string name) => LookupVar(name)?.Type?.IsString == true;
        Var LookupVar(string name) => _scope.Vars.TryGetValue(name.TrimStart('@'), out var v) ? v : null;

        // ---------------------------------------------------------------- low level sqlite

        internal void Exec(string sql)
        {
            lock (_h) if (raw.sqlite3_exec(_h, sql) != raw.SQLITE_OK) throw MapError(sql);
        }

        internal List<object[]> Query(string sql)
        {
            var rows = new List<object[]>();
            Run(sql, null, rows, out _, out _);
            return rows;
        }

        static object ColumnValue(sqlite3_stmt st, int i)
        {
            switch (raw.sqlite3_column_type(st, i))
            {
                case raw.SQLITE_INTEGER: return raw.sqlite3_column_int64(st, i);
                case raw.SQLITE_FLOAT: return raw.sqlite3_column_double(st, i);
                case raw.SQLITE_TEXT: return raw.sqlite3_column_text(st, i).utf8_to_string();
                case raw.SQLITE_BLOB: return raw.sqlite3_column_blob(st, i).ToArray();
                default: return null;
            }
        }

        /// <summary>Runs one SQLite statement, binding @parameters from the variables; fills rows and column info.</summary>
        void Run(string sql, List<Column> cols, List<object[]> rows, out int changes, out bool hadColumns, bool metadataOnly = false)
        {
            lock (_h) RunLocked(sql, cols, rows, out changes, out hadColumns, metadataOnly); // a joined session shares the handle
        }

        void RunLocked(string sql, List<Column> cols, List<object[]> rows, out int changes, out bool hadColumns, bool metadataOnly)
        {
            changes = 0; hadColumns = false;
            if (raw.sqlite3_prepare_v2(_h, sql, out var st) != raw.SQLITE_OK) throw MapError(sql);
            try
            {
                var pc = raw.sqlite3_bind_parameter_count(st);
                for (var i = 1; i <= pc; i++)
                {
                    var name = raw.sqlite3_bind_parameter_name(st, i).utf8_to_string();
                    Bind(st, i, ParamValue(name));
                }
                var n = raw.sqlite3_column_count(st);
                hadColumns = n > 0;
                if (cols != null)
                    for (var i = 0; i < n; i++)
                    {
                        var decl = raw.sqlite3_column_decltype(st, i).utf8_to_string();
                        var tbl = raw.sqlite3_column_table_name(st, i).utf8_to_string();
                        var org = raw.sqlite3_column_origin_name(st, i).utf8_to_string();
                        SqlType t = null;
                        if (tbl != null && org != null) _columnTypes.TryGetValue(tbl + "|" + org, out t);
                        t ??= SqlType.Parse(decl);
                        cols.Add(new Column { Name = raw.sqlite3_column_name(st, i).utf8_to_string(), Type = t });
                    }
                if (metadataOnly) return;
                while (true)
                {
                    var rc = raw.sqlite3_step(st);
                    if (rc == raw.SQLITE_DONE) break;
                    if (rc != raw.SQLITE_ROW) throw MapError(sql);
                    var row = new object[n];
                    for (var i = 0; i < n; i++) row[i] = ColumnValue(st, i);
                    rows?.Add(row);
                }
                changes = raw.sqlite3_changes(_h);
                _lastRowid = raw.sqlite3_last_insert_rowid(_h);
            }
            finally { raw.sqlite3_finalize(st); }
        }

        static void Bind(sqlite3_stmt st, int i, object v)
        {
            switch (v)
            {
                case null: raw.sqlite3_bind_null(st, i); break;
                case long l: raw.sqlite3_bind_int64(st, i, l); break;
                case double d: raw.sqlite3_bind_double(st, i, d); break;
                case string s: raw.sqlite3_bind_text(st, i, s); break;
                case byte[] b: raw.sqlite3_bind_blob(st, i, b); break;
                default: raw.sqlite3_bind_text(st, i, Convert.ToString(v, CultureInfo.InvariantCulture)); break;
            }
        }

        object ParamValue(string name)
        {
            var n = name.TrimStart('@', ':', '$');
            if (n.StartsWith("__"))
            {
                switch (n.Substring(2))
                {
                    case "rowcount": return _rowCount;
                    case "identity": case "scope_identity": return _identity == 0 ? null : (object)_identity;
                    case "trancount": return (long)_tranCount;
                    case "fetch_status": return (long)_fetchStatus;
                    case "error": return (long)(_lastError?.Number ?? 0);
                    case "error_message": return _lastError?.Message;
                    case "error_number": return _lastError == null ? null : (object)(long)_lastError.Number;
                    case "error_severity": return _lastError == null ? null : (object)(long)_lastError.Class;
                    case "error_state": return _lastError == null ? null : (object)1L;
                    case "spid": return (long)_spid;
                    case "db_name": return _db;
                    case "xact_state": return _tranCount > 0 ? 1L : 0L;
                    case "version": return "Microsoft SQL Server 2016 (SP1) - 13.0.4001.0 (X64) (stand-in over SQLite)";
                    case "servername": return "QUASARO-SQL";
                    case "options": return 0L;
                    case "max_precision": return 38L;
                    case "language": return "us_english";
                    case "lock_timeout": return -1L;
                    case "nestlevel": return 0L;
                    case "procid": return 0L;
                }
            }
            var v = LookupVar(n);
            if (v == null) throw new SqlServerException(137, 15, $"Must declare the scalar variable \"@{n}\".");
            return v.Value;
        }

        SqlServerException MapError(string sql)
        {
            var code = raw.sqlite3_extended_errcode(_h);
            var msg = raw.sqlite3_errmsg(_h).utf8_to_string();
            var primary = code & 0xFF;
            if (_tranCount > 0 && raw.sqlite3_get_autocommit(_h) != 0) TransactionLost();
            switch (code)
            {
                case 1555: return new SqlServerException(2627, 14, $"Violation of PRIMARY KEY constraint. Cannot insert duplicate key in object '{Obj(msg)}'. ({msg})");
                case 2067:
                    return UniqueIsIndex(msg)
                        ? new SqlServerException(2601, 14, $"Cannot insert duplicate key row in object '{Obj(msg)}' with unique index. ({msg})")
                        : new SqlServerException(2627, 14, $"Violation of UNIQUE KEY constraint. Cannot insert duplicate key in object '{Obj(msg)}'. ({msg})");
                case 787: return new SqlServerException(547, 16, $"The statement conflicted with a FOREIGN KEY constraint. ({msg})");
                case 275: return new SqlServerException(547, 16, $"The statement conflicted with a CHECK constraint. ({msg})");
                case 1299: return new SqlServerException(515, 16, $"Cannot insert the value NULL into column; column does not allow nulls. ({msg})");
            }
            if (primary == raw.SQLITE_BUSY || primary == raw.SQLITE_LOCKED)
            {
                if (_tranCount > 0) { try { Exec(RollbackSql); } catch { } TransactionLost(); }
                return new SqlServerException(1205, 13, $"Transaction (Process ID {_spid}) was deadlocked on lock resources with another process and has been chosen as the deadlock victim. Rerun the transaction.");
            }
            if (msg.StartsWith("no such table: ")) return new SqlServerException(208, 16, $"Invalid object name '{msg.Substring(15)}'.");
            if (msg.StartsWith("no such column: ")) return new SqlServerException(207, 16, $"Invalid column name '{msg.Substring(16)}'.");
            if (msg.Contains("already exists")) return new SqlServerException(2714, 16, $"There is already an object named in the database. ({msg})");
            if (msg.Contains("syntax error") || msg.Contains("incomplete input"))
            {
                Console.Error.WriteLine("SQLite rejected: " + sql);
                return new SqlServerException(102, 15, $"Incorrect syntax ({msg}).");
            }
            return new SqlServerException(50000, 16, msg);
        }

        static string Obj(string msg)
        {
            var p = msg.IndexOf(": ");
            if (p < 0) return "";
            var col = msg.Substring(p + 2).Split(',')[0].Trim();
            var dot = col.LastIndexOf('.');
            return "dbo." + (dot > 0 ? col.Substring(0, dot) : col);
        }

        bool UniqueIsIndex(string msg)
        {
            try
            {
                var p = msg.IndexOf(": ");
                var cols = msg.Substring(p + 2).Split(',').Select(c => c.Trim()).ToList();
                var table = cols[0].Substring(0, cols[0].LastIndexOf('.'));
                var names = cols.Select(c => c.Substring(c.LastIndexOf('.') + 1)).ToList();
                var idx = new List<object[]>();
                var save = _rowCount;
                Run("SELECT il.name, il.origin FROM pragma_index_list(" + SqlLit(table) + ") il WHERE il.\"unique\" = 1", null, idx, out _, out _);
                foreach (var r in idx)
                {
                    var ic = new List<object[]>();
                    Run("SELECT name FROM pragma_index_info(" + SqlLit((string)r[0]) + ")", null, ic, out _, out _);
                    if (ic.Select(x => (string)x[0]).SequenceEqual(names, StringComparer.OrdinalIgnoreCase)) return (string)r[1] == "c";
                }
            }
            catch { }
            return true;
        }

        internal static string SqlLit(string s) => "'" + s.Replace("'", "''") + "'";

        // ---------------------------------------------------------------- transactions

        public void BeginTransaction(string name)
        {
            if (_tranCount == 0)
            {
                // SQLite has one writer at a time where SQL Server locks rows. When another session's open transaction keeps the
                // write lock past a short wait (as when a client writes on a second connection beside its own open transaction,
                // which SQL Server runs without blocking), this transaction joins that one as a savepoint and commits with it.
                var file = _store.FileFor(_db);
                raw.sqlite3_busy_timeout(_h, 1000);
                var rc = raw.sqlite3_exec(_h, "BEGIN IMMEDIATE");
                raw.sqlite3_busy_timeout(_h, 15000);
                if ((rc & 0xFF) == raw.SQLITE_BUSY && _store.Writers.TryGetValue(file, out var host) && host != this)
                    lock (host._h)
                        if (_store.Writers.TryGetValue(file, out var still) && still == host && raw.sqlite3_get_autocommit(host._h) == 0)
                        { _host = host; _h = host._h; Exec("SAVEPOINT " + JoinPoint); }
                if (_host == null) { if (rc != raw.SQLITE_OK) Exec("BEGIN IMMEDIATE"); _store.Writers[file] = this; }
                _tranDescriptor = System.Threading.Interlocked.Increment(ref _descriptorSeed);
                _sink.TransactionBegan(_tranDescriptor);
            }
            _tranCount++;
        }

        public void CommitTransaction(string name)
        {
            if (_tranCount == 0) throw new SqlServerException(3902, 16, "The COMMIT TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            if (--_tranCount > 0) return;
            if (_host == null) Exec("COMMIT");
            Detach();
            _store.ReleaseAll(Owner(false));
            _sink.TransactionEnded(_tranDescriptor, true);
        }

        public void RollbackTransaction(string name)
        {
            if (!string.IsNullOrEmpty(name) && _tranCount > 0 && _savepoints.Contains(name))
            {
                Exec("ROLLBACK TO " + Translator.Q(name));
                return;
            }
            if (_tranCount == 0) throw new SqlServerException(3903, 16, "The ROLLBACK TRANSACTION request has no corresponding BEGIN TRANSACTION.");
            Exec(RollbackSql);
            TransactionLost();
        }

        readonly HashSet<string> _savepoints = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void SaveTransaction(string name)
        {
            if (_tranCount == 0) throw new SqlServerException(628, 16, "Cannot issue SAVE TRANSACTION when there is no active transaction.");
            Exec("SAVEPOINT " + Translator.Q(name));
            _savepoints.Add(name);
        }

        /// <summary>A joined transaction rolls back to its savepoint; its commit leaves its work to the host's commit.</summary>
        string RollbackSql => _host != null ? "ROLLBACK TO " + JoinPoint : "ROLLBACK";
        string JoinPoint => Translator.Q("__joined_" + _spid);

        void Detach()
        {
            if (_host == null) _store.Writers.TryRemove(new KeyValuePair<string, Engine>(_store.FileFor(_db), this));
            else { _host = null; _h = _conn.Handle; }
        }

        void TransactionLost()
        {
            Detach();
            _tranCount = 0;
            _savepoints.Clear();
            _store.ReleaseAll(Owner(false));
            _sink.TransactionEnded(_tranDescriptor, false);
        }

        public void ResetConnection(bool keepTransaction)
        {
            if (!keepTransaction && _tranCount > 0) { try { Exec(RollbackSql); } catch { } TransactionLost(); }
            _store.ReleaseAll(Owner(true));
            foreach (var r in Query("SELECT name FROM sqlite_temp_master WHERE type = 'table'")) Exec("DROP TABLE temp." + Translator.Q((string)r[0]));
            _cursors.Clear();
            _nocount = false; _fmtonly = false;
            if (!string.Equals(_db, _loginDb, StringComparison.OrdinalIgnoreCase)) { Open(_loginDb); }
        }

        // ---------------------------------------------------------------- entry points

        public void ExecuteBatch(string sql, Scope scope)
        {
            var tokens = Tokenizer.Tokenize(sql);
            var batch = new Parser(tokens).ParseBatch();
            var saved = _scope;
            _scope = scope ?? new Scope();
            try { ExecBlock(batch); }
            catch (ReturnSignal) { }
            finally
            {
                foreach (var v in _scope.Vars.Where(v => v.Value.IsTable)) { try { Exec("DROP TABLE IF EXISTS temp." + Translator.Q(Translator.TableVarName(v.Key))); } catch { } }
                _scope = saved;
            }
        }

        public int ExecuteRpc(string proc, List<RpcParam> pars, List<RpcParam> outputs)
        {
            var name = proc.Split('.').Last().Trim('[', ']');
            if (name.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var scope = new Scope();
                foreach (var p in pars.Skip(2)) scope.Vars[p.Name.TrimStart('@')] = new Var { Type = p.Type, Value = ValueConvert.ToSqlite(p.Value) };
                ExecuteBatchKeepScope((string)pars[0].Value, scope);
                foreach (var p in pars.Skip(2).Where(p => p.Output)) { p.Value = scope.Vars[p.Name.TrimStart('@')].Value; outputs.Add(p); }
                return 0;
            }
            if (name.Equals("sp_reset_connection", StringComparison.OrdinalIgnoreCase)) { ResetConnection(false); return 0; }
            var args = pars.Select(p => (p.Name?.TrimStart('@'), (object)ValueConvert.ToSqlite(p.Value), p.Type)).ToList();
            var rc = CallProcedure(name, args, out var outValues);
            foreach (var p in pars.Where(p => p.Output))
            {
                if (outValues != null && outValues.TryGetValue(p.Name.TrimStart('@'), out var ov)) p.Value = ov;
                outputs.Add(p);
            }
            return rc;
        }

        void ExecuteBatchKeepScope(string sql, Scope scope)
        {
            var tokens = Tokenizer.Tokenize(sql);
            var batch = new Parser(tokens).ParseBatch();
            var saved = _scope;
            _scope = scope;
            try { ExecBlock(batch); }
            catch (ReturnSignal) { }
            finally { _scope = saved; }
        }

        public long BulkInsert(List<string> names, List<SqlType> types, List<object[]> rows)
        {
            if (_pendingBulk.table == null) throw new SqlServerException(4801, 16, "Bulk load without a preceding INSERT BULK statement.");
            var table = _pendingBulk.table;
            _pendingBulk = default;
            var sql = "INSERT INTO " + Translator.Q(table) + " (" + string.Join(", ", names.Select(Translator.Q)) + ") VALUES (" + string.Join(", ", names.Select((_, i) => "?" + (i + 1))) + ")";
            var own = _tranCount == 0;
            if (own) Exec("BEGIN IMMEDIATE");
            try
            {
                if (raw.sqlite3_prepare_v2(_h, sql, out var st) != raw.SQLITE_OK) throw MapError(sql);
                try
                {
                    foreach (var row in rows)
                    {
                        raw.sqlite3_reset(st);
                        for (var i = 0; i < row.Length; i++) Bind(st, i + 1, ValueConvert.ToSqlite(row[i]));
                        if (raw.sqlite3_step(st) != raw.SQLITE_DONE) throw MapError(sql);
                    }
                }
                finally { raw.sqlite3_finalize(st); }
                if (own) Exec("COMMIT");
            }
            catch
            {
                if (own) { try { Exec("ROLLBACK"); } catch { } }
                throw;
            }
            _rowCount = rows.Count;
            return rows.Count;
        }
    }
}
