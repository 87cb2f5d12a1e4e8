// Stands in for Microsoft SQL Server: control flow of T-SQL batches (DECLARE, IF, WHILE, cursors, EXEC, TRY/CATCH).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed partial class Engine
    {
        void ExecBlock(BlockStmt b)
        {
            foreach (var s in b.Body) ExecStmt(s);
        }

        void ExecStmt(Stmt s)
        {
            switch (s)
            {
                case null: return;
                case BlockStmt b: ExecBlock(b); return;
                case IfStmt i:
                    if (Condition(i.Cond)) ExecStmt(i.Then); else ExecStmt(i.Else);
                    return;
                case WhileStmt w:
                    while (Condition(w.Cond))
                    {
                        try { ExecStmt(w.Body); }
                        catch (BreakSignal) { break; }
                        catch (ContinueSignal) { }
                    }
                    return;
                case DeclareStmt d:
                    foreach (var v in d.Vars)
                    {
                        var type = SqlType.Parse(string.Join("", v.Type.Select(x => x.Text)));
                        _scope.Vars[v.Name.TrimStart('@')] = new Var { Type = type, Value = v.Init == null ? null : Coerce(Scalar(v.Init), type) };
                    }
                    return;
                case DeclareTableStmt dt:
                {
                    var name = dt.Name.TrimStart('@');
                    _scope.Vars[name] = new Var { IsTable = true };
                    var create = new List<Token> { W("CREATE"), W("TABLE"), new Token(TokKind.Quoted, "#" + Translator.TableVarName(name)), new Token(TokKind.LParen, "(") };
                    create.AddRange(dt.Columns); create.Add(new Token(TokKind.RParen, ")"));
                    Exec("DROP TABLE IF EXISTS temp." + Translator.Q(Translator.TableVarName(name)));
                    Exec(Ddl.CreateTable(this, create, Translator.TableVarName(name), true));
                    return;
                }
                case DeclareCursorStmt dc: _cursors[dc.Name] = new Cursor { Query = dc.Query }; return;
                case CursorStmt c: ExecCursor(c); return;
                case SetVarStmt sv:
                {
                    var v = LookupVar(sv.Name) ?? throw new SqlServerException(137, 15, $"Must declare the scalar variable \"{sv.Name}\".");
                    var value = Scalar(sv.Expr);
                    if (sv.Op != "=")
                    {
                        var expr = new List<Token> { new Token(TokKind.Variable, sv.Name), new Token(TokKind.Op, sv.Op.Substring(0, 1)), new Token(TokKind.LParen, "(") };
                        expr.AddRange(sv.Expr); expr.Add(new Token(TokKind.RParen, ")"));
                        value = Scalar(expr);
                    }
                    v.Value = Coerce(value, v.Type);
                    return;
                }
                case SetOptionStmt so: SetOption(so.Tokens); return;
                case TranStmt t:
                    switch (t.Kind)
                    {
                        case "BEGIN": BeginTransaction(t.Name); break;
                        case "COMMIT": CommitTransaction(t.Name); break;
                        case "ROLLBACK": RollbackTransaction(t.Name); break;
                        case "SAVE": SaveTransaction(t.Name); break;
                    }
                    return;
                case TryStmt ts:
                    try { ExecBlock(ts.Try); }
                    catch (SqlServerException e)
                    {
                        _lastError = e;
                        if (ts.Catch != null) ExecBlock(ts.Catch);
                    }
                    return;
                case ExecStmt e: ExecExec(e); return;
                case SimpleStmt ss: ExecSimple(ss); return;
                case SqlStmt sql: ExecSql(sql.Tokens); return;
            }
        }

        static Token W(string w) => new Token(TokKind.Word, w);

        object Coerce(object v, SqlType t)
        {
            if (v == null || t == null) return v;
            switch (t.Kind)
            {
                case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt:
                    return v is string s ? (long.TryParse(s.Trim(), out var l) ? l : throw new SqlServerException(245, 16, $"Conversion failed when converting the varchar value '{s}' to data type int.")) : v is double d ? (long)d : v;
                case SqlKind.Bit: return ValueConvert.ToBool(v) ? 1L : 0L;
                case SqlKind.NVarChar: case SqlKind.VarChar: case SqlKind.NChar: case SqlKind.Char: return v is byte[] ? v : ValueConvert.ToText(v);
                case SqlKind.Float: case SqlKind.Real: return v is string s2 && double.TryParse(s2, NumberStyles.Float, CultureInfo.InvariantCulture, out var f) ? f : v;
                case SqlKind.DateTime: case SqlKind.DateTime2: case SqlKind.SmallDateTime: case SqlKind.Date:
                    return ValueConvert.ToSqlite(ValueConvert.ToDateTime(v));
            }
            return v;
        }

        bool Condition(List<Token> cond)
        {
            var v = ScalarSql("SELECT CASE WHEN " + _tr.Expression(cond) + " THEN 1 ELSE 0 END");
            return v is long l && l == 1;
        }

        object Scalar(List<Token> expr) => ScalarSql("SELECT " + _tr.Expression(expr));

        object ScalarSql(string sql)
        {
            var rows = new List<object[]>();
            Run(sql, null, rows, out _, out _);
            return rows.Count > 0 && rows[0].Length > 0 ? rows[0][0] : null;
        }

        void SetOption(List<Token> t)
        {
            if (t.Count == 0) return;
            var on = t.Count > 1 && t[^1].Is("ON");
            if (t[0].Is("NOCOUNT")) _nocount = on;
            else if (t[0].Is("FMTONLY")) _fmtonly = on;
            // other options (XACT_ABORT, ANSI_NULLS, TRANSACTION ISOLATION LEVEL, DEADLOCK_PRIORITY ...) need nothing here
        }

        void ExecCursor(CursorStmt c)
        {
            if (!_cursors.TryGetValue(c.Cursor, out var cur)) throw new SqlServerException(16916, 16, $"A cursor with the name '{c.Cursor}' does not exist.");
            switch (c.Kind)
            {
                case "OPEN":
                    cur.Rows = new List<object[]>();
                    Run(_tr.Statement(cur.Query, out _), null, cur.Rows, out _, out _);
                    cur.Pos = 0;
                    break;
                case "FETCH":
                    if (cur.Rows == null || cur.Pos >= cur.Rows.Count) { _fetchStatus = -1; break; }
                    var row = cur.Rows[cur.Pos++];
                    for (var i = 0; i < c.Into.Count && i < row.Length; i++)
                    {
                        var v = LookupVar(c.Into[i]) ?? throw new SqlServerException(137, 15, $"Must declare the scalar variable \"{c.Into[i]}\".");
                        v.Value = Coerce(row[i], v.Type);
                    }
                    _fetchStatus = 0;
                    break;
                case "CLOSE": cur.Rows = null; break;
                case "DEALLOCATE": _cursors.Remove(c.Cursor); break;
            }
        }

        void ExecSimple(SimpleStmt s)
        {
            switch (s.Kind)
            {
                case "PRINT": _sink.Info(ValueConvert.ToText(Scalar(s.Args)) ?? ""); break;
                case "RETURN": throw new ReturnSignal { Value = s.Args.Count > 0 ? Scalar(s.Args) : null };
                case "BREAK": throw new BreakSignal();
                case "CONTINUE": throw new ContinueSignal();
                case "RAISERROR":
                {
                    var args = Parser.SplitTop(s.Args.Count > 0 && s.Args[0].Kind == TokKind.LParen ? s.Args.Skip(1).TakeWhile((x, i) => true).ToList() : s.Args, TokKind.Comma);
                    // strip the closing paren and any WITH options
                    var last = args[^1];
                    var close = last.FindLastIndex(x => x.Kind == TokKind.RParen);
                    if (close >= 0) args[^1] = last.Take(close).ToList();
                    var msgVal = Scalar(args[0]);
                    var sev = args.Count > 1 ? Convert.ToInt32(Scalar(args[1])) : 16;
                    var number = 50000;
                    string msg;
                    if (msgVal is long n) { number = (int)n; msg = "Error " + n; }
                    else
                    {
                        msg = (string)msgVal ?? "";
                        var k = 3;
                        msg = System.Text.RegularExpressions.Regex.Replace(msg, "%[-+ 0#]*\\d*(\\.\\d+)?(l|h)?[dsiuxXo]", m => k < args.Count ? ValueConvert.ToText(Scalar(args[k++])) : m.Value);
                    }
                    if (sev >= 11) throw new SqlServerException(number, (byte)Math.Min(sev, 20), msg);
                    _sink.Info(msg);
                    break;
                }
                case "THROW":
                {
                    if (s.Args.Count == 0) throw _lastError ?? new SqlServerException(10704, 16, "To rethrow an error, a THROW statement must be used inside a CATCH block.");
                    var args = Parser.SplitTop(s.Args, TokKind.Comma);
                    throw new SqlServerException(Convert.ToInt32(Scalar(args[0])), 16, ValueConvert.ToText(Scalar(args[1])));
                }
                case "WAITFOR":
                {
                    if (s.Args.Count >= 2 && s.Args[0].Is("DELAY"))
                    {
                        var span = TimeSpan.Parse(ValueConvert.ToText(Scalar(s.Args.Skip(1).ToList())), CultureInfo.InvariantCulture);
                        Thread.Sleep(span);
                    }
                    break;
                }
                case "USE":
                {
                    var name = s.Args[0].Text;
                    if (_tranCount > 0) throw new SqlServerException(3906, 16, "Cannot change database inside a transaction.");
                    var old = _db;
                    Open(name);
                    _sink.DatabaseChanged(name, old);
                    break;
                }
                case "GOTO": throw new SqlServerException(50000, 16, "GOTO is not supported by this server.");
            }
        }

        void ExecExec(ExecStmt e)
        {
            if (e.Dynamic != null)
            {
                var sql = ValueConvert.ToText(Scalar(e.Dynamic));
                ExecuteBatch(sql, null);
                return;
            }
            if (e.Proc != null && e.Proc.StartsWith("@"))
            {
                var v = LookupVar(e.Proc);
                e = new ExecStmt { ReturnVar = e.ReturnVar, Proc = ValueConvert.ToText(v?.Value), Args = e.Args };
            }
            if (e.Proc.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                var sql = ValueConvert.ToText(Scalar(e.Args[0].Value));
                var scope = new Scope();
                var decls = e.Args.Count > 1 ? ParseParamDecls(ValueConvert.ToText(Scalar(e.Args[1].Value))) : new List<(string, SqlType)>();
                for (var i = 2; i < e.Args.Count; i++)
                {
                    var a = e.Args[i];
                    var name = a.Name?.TrimStart('@') ?? decls[i - 2].Item1;
                    var type = decls.FirstOrDefault(d => d.Item1.Equals(name, StringComparison.OrdinalIgnoreCase)).Item2;
                    scope.Vars[name] = new Var { Type = type, Value = Coerce(Scalar(a.Value), type) };
                }
                ExecuteBatchKeepScope(sql, scope);
                for (var i = 2; i < e.Args.Count; i++)
                {
                    var a = e.Args[i];
                    if (!a.Output || a.Value.Count != 1 || a.Value[0].Kind != TokKind.Variable) continue;
                    var name = a.Name?.TrimStart('@') ?? decls[i - 2].Item1;
                    var target = LookupVar(a.Value[0].Text);
                    if (target != null) target.Value = scope.Vars[name].Value;
                }
                SetReturn(e, 0);
                return;
            }
            var args = e.Args.Select(a => (a.Name?.TrimStart('@'), Scalar(a.Value), (SqlType)null)).ToList();
            var rc = CallProcedure(e.Proc, args, out var outs);
            for (var i = 0; i < e.Args.Count; i++)
            {
                var a = e.Args[i];
                if (!a.Output || outs == null || a.Value.Count != 1 || a.Value[0].Kind != TokKind.Variable) continue;
                if (a.Name != null && outs.TryGetValue(a.Name.TrimStart('@'), out var ov)) { var t = LookupVar(a.Value[0].Text); if (t != null) t.Value = ValueConvert.ToSqlite(ov); }
            }
            SetReturn(e, rc);
        }

        void SetReturn(ExecStmt e, int rc)
        {
            if (e.ReturnVar == null) return;
            var v = LookupVar(e.ReturnVar) ?? throw new SqlServerException(137, 15, $"Must declare the scalar variable \"{e.ReturnVar}\".");
            v.Value = (long)rc;
        }

        static List<(string, SqlType)> ParseParamDecls(string decl)
        {
            var res = new List<(string, SqlType)>();
            if (string.IsNullOrWhiteSpace(decl)) return res;
            foreach (var part in Parser.SplitTop(Tokenizer.Tokenize(decl), TokKind.Comma))
            {
                if (part.Count == 0) continue;
                var typeToks = part.Skip(1).TakeWhile(x => !x.Is("OUTPUT") && !x.Is("OUT") && !x.IsOp("=")).Where(x => !x.Is("AS"));
                res.Add((part[0].Text.TrimStart('@'), SqlType.Parse(string.Join("", typeToks.Select(x => x.Text)))));
            }
            return res;
        }

        object Arg(List<(string name, object value, SqlType type)> args, string name, int pos, object dflt = null)
        {
            foreach (var a in args) if (a.name != null && a.name.Equals(name, StringComparison.OrdinalIgnoreCase)) return a.value;
            return pos < args.Count && args[pos].name == null ? args[pos].value : dflt;
        }

        /// <summary>System procedures the callers use, and procedures created with CREATE PROCEDURE.</summary>
        int CallProcedure(string proc, List<(string name, object value, SqlType type)> args, out Dictionary<string, object> outputs)
        {
            outputs = null;
            var name = proc.ToLowerInvariant();
            switch (name)
            {
                case "sp_getapplock":
                {
                    var resource = ValueConvert.ToText(Arg(args, "Resource", 0));
                    var mode = ValueConvert.ToText(Arg(args, "LockMode", 1)) ?? "Exclusive";
                    var owner = ValueConvert.ToText(Arg(args, "LockOwner", 2)) ?? "Transaction";
                    var timeout = Convert.ToInt32(Arg(args, "LockTimeout", 3) ?? -1L);
                    var session = owner.Equals("Session", StringComparison.OrdinalIgnoreCase);
                    if (!session && _tranCount == 0)
                        throw new SqlServerException(1223, 16, $"Cannot obtain the application lock (Resource: '{resource}') because the lock owner is Transaction and there is no active transaction.");
                    return _store.GetAppLock(_db + "|" + resource, mode, Owner(session), timeout);
                }
                case "sp_releaseapplock":
                {
                    var resource = ValueConvert.ToText(Arg(args, "Resource", 0));
                    var owner = ValueConvert.ToText(Arg(args, "LockOwner", 1)) ?? "Transaction";
                    if (_store.ReleaseAppLock(_db + "|" + resource, Owner(owner.Equals("Session", StringComparison.OrdinalIgnoreCase)))) return 0;
                    throw new SqlServerException(1223, 16, $"Cannot release the application lock (Database Principal: 'public', Resource: '{resource}') because it is not currently held.");
                }
                case "sp_tablecollations_100": case "sp_tablecollations_90":
                {
                    var obj = ValueConvert.ToText(Arg(args, "object", 0));
                    var table = Functions.ObjName(obj, _schemas);
                    var rows = Query("SELECT cid + 1, name, type FROM pragma_table_info(" + SqlLit(table) + ") ORDER BY cid");
                    var cols = new List<Column>
                    {
                        new Column { Name = "colid", Type = SqlType.Of(SqlKind.SmallInt) },
                        new Column { Name = "name", Type = SqlType.Of(SqlKind.NVarChar, 128) },
                        new Column { Name = "tds_collation_100", Type = SqlType.Of(SqlKind.Binary, 5) },
                        new Column { Name = "collation_name", Type = SqlType.Of(SqlKind.NVarChar, 128) },
                    };
                    var outRows = rows.Select(r =>
                    {
                        var st = SqlType.Parse((string)r[2]);
                        var text = st != null && st.IsString;
                        return new object[] { (long)r[0], r[1], text ? TdsWriter.Collation : null, null };
                    }).ToList();
                    _sink.ResultSet(cols, outRows);
                    return 0;
                }
                case "sp_rename":
                {
                    var from = ValueConvert.ToText(Arg(args, "objname", 0));
                    var to = ValueConvert.ToText(Arg(args, "newname", 1));
                    var kind = ValueConvert.ToText(Arg(args, "objtype", 2)) ?? "OBJECT";
                    if (kind.Equals("COLUMN", StringComparison.OrdinalIgnoreCase))
                    {
                        var dot = from.LastIndexOf('.');
                        var table = Functions.ObjName(from.Substring(0, dot), _schemas);
                        var col = from.Substring(dot + 1).Trim('[', ']');
                        Exec("ALTER TABLE " + Translator.Q(table) + " RENAME COLUMN " + Translator.Q(col) + " TO " + Translator.Q(to));
                        Exec("UPDATE __tds_columns SET col = " + SqlLit(to) + " WHERE tbl = " + SqlLit(table) + " AND col = " + SqlLit(col));
                    }
                    else if (kind.Equals("INDEX", StringComparison.OrdinalIgnoreCase)) { }
                    else
                    {
                        var table = Functions.ObjName(from, _schemas);
                        var schemaPrefix = table.Contains('.') ? table.Substring(0, table.IndexOf('.') + 1) : "";
                        Exec("ALTER TABLE " + Translator.Q(table) + " RENAME TO " + Translator.Q(schemaPrefix + to));
                        Exec("UPDATE __tds_columns SET tbl = " + SqlLit(schemaPrefix + to) + " WHERE tbl = " + SqlLit(table));
                    }
                    LoadMetadata();
                    return 0;
                }
            }
            var body = Query("SELECT body FROM __procs WHERE name = " + SqlLit(Functions.ObjName(proc, _schemas)));
            if (body.Count == 0) throw new SqlServerException(2812, 16, $"Could not find stored procedure '{proc}'.");
            return RunProcedure((string)body[0][0], args, out outputs);
        }

        int RunProcedure(string text, List<(string name, object value, SqlType type)> args, out Dictionary<string, object> outputs)
        {
            // CREATE PROCEDURE name [(] @p type [= default] [OUTPUT], ... [)] AS body
            var t = Tokenizer.Tokenize(text);
            var i = t.FindIndex(x => x.Is("PROCEDURE") || x.Is("PROC")) + 1;
            while (i < t.Count && (t[i].IsIdent || t[i].Kind == TokKind.Dot)) i++;
            var asIdx = i; var d = 0;
            for (; asIdx < t.Count; asIdx++) { if (t[asIdx].Kind == TokKind.LParen) d++; else if (t[asIdx].Kind == TokKind.RParen) d--; else if (d == 0 && t[asIdx].Is("AS")) break; }
            var header = t.GetRange(i, asIdx - i);
            if (header.Count > 0 && header[0].Kind == TokKind.LParen) header = header.Skip(1).Take(header.Count - 2).ToList();
            var scope = new Scope();
            var outNames = new List<string>();
            var pos = 0;
            foreach (var part in Parser.SplitTop(header, TokKind.Comma))
            {
                if (part.Count == 0) continue;
                var pname = part[0].Text.TrimStart('@');
                var eq = part.FindIndex(x => x.IsOp("="));
                var typeToks = part.Skip(1).TakeWhile(x => !x.IsOp("=") && !x.Is("OUTPUT") && !x.Is("OUT") && !x.Is("AS"));
                var type = SqlType.Parse(string.Join("", typeToks.Select(x => x.Text)));
                object value = null;
                var given = args.FindIndex(a => a.name != null && a.name.Equals(pname, StringComparison.OrdinalIgnoreCase));
                if (given >= 0) value = args[given].value;
                else if (pos < args.Count && args[pos].name == null) value = args[pos].value;
                else if (eq >= 0) value = Scalar(part.Skip(eq + 1).TakeWhile(x => !x.Is("OUTPUT") && !x.Is("OUT")).ToList());
                if (part.Any(x => x.Is("OUTPUT") || x.Is("OUT"))) outNames.Add(pname);
                scope.Vars[pname] = new Var { Type = type, Value = Coerce(value, type) };
                pos++;
            }
            var bodyText = t.Skip(asIdx + 1).ToList();
            var saved = _scope; _scope = scope;
            var rc = 0;
            try { ExecBlock(new Parser(bodyText).ParseBatch()); }
            catch (ReturnSignal r) { rc = r.Value == null ? 0 : Convert.ToInt32(r.Value); }
            finally { _scope = saved; }
            outputs = outNames.ToDictionary(n => n, n => scope.Vars[n].Value, StringComparer.OrdinalIgnoreCase);
            return rc;
        }
    }
}
