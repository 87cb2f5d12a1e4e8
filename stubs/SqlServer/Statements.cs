// Stands in for Microsoft SQL Server: runs single DML statements and sends their results.
using System;
using System.Collections.Generic;
using System.Linq;
using SQLitePCL;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed partial class Engine
    {
        internal Translator Tr => _tr;
        internal HashSet<string> Schemas => _schemas;
        internal void ReloadMetadata() => LoadMetadata();

        void ExecSql(List<Token> t)
        {
            var head = t[0].Upper;
            if (head == "CREATE" || head == "ALTER" || head == "DROP") { Ddl.Execute(this, t); return; }
            if (head == "INSERT" && t.Count > 2 && t[1].Is("BULK")) { InsertBulk(t); return; }
            if (head == "MERGE") { Merge(t); return; }
            if (head == "GRANT" || head == "DENY" || head == "REVOKE") return;
            if (head == "SELECT" && TryAssignSelect(t)) return;
            if (head == "SELECT") t = SelectInto(t);
            var sql = _tr.Statement(t, out var returnsRows);
            var cols = new List<Column>();
            var rows = new List<object[]>();
            if (_fmtonly)
            {
                if (!returnsRows) return;
                Run(sql, cols, null, out _, out _, metadataOnly: true);
                FinishResult(t, cols, rows);
                _sink.ResultSet(cols, rows);
                return;
            }
            var into = _tr.OutputInto;
            var intoCols = _tr.OutputIntoColumns;
            var setVars = _tr.SetVariables;
            Run(sql, cols, rows, out var changes, out var hadColumns);
            if (setVars != null)
            {
                // UPDATE ... SET @v = expr: the variables take the values of the last row updated
                for (var i = 0; i < setVars.Count && rows.Count > 0; i++)
                {
                    var v = LookupVar(setVars[i]) ?? throw new SqlServerException(137, 15, $"Must declare the scalar variable \"{setVars[i]}\".");
                    v.Value = Coerce(rows[^1][i], v.Type);
                }
                _rowCount = changes;
                _sink.RowCount(changes, _nocount);
                return;
            }
            if (into != null)
            {
                OutputInto(into, intoCols, rows);
                _rowCount = changes;
                _sink.RowCount(changes, _nocount);
                return;
            }
            var dml = head == "INSERT" || head == "UPDATE" || head == "DELETE" || head == "TRUNCATE" || (head == "WITH" && !returnsRows);
            if (!dml && head == "WITH") dml = !t.Any(x => x.Is("SELECT") && t.IndexOf(x) > 0) ;
            if (dml || (returnsRows && t.Any(x => x.Is("OUTPUT"))))
            {
                _rowCount = changes;
                if (head == "INSERT" && changes > 0) _identity = _lastRowid;
            }
            else _rowCount = rows.Count;
            if (hadColumns)
            {
                FinishResult(t, cols, rows);
                _sink.ResultSet(cols, rows);
            }
            else if (dml) _sink.RowCount(changes, _nocount);
        }

        /// <summary>OUTPUT ... INTO: the returned rows are inserted into the table (variable).</summary>
        void OutputInto(string target, List<string> cols, List<object[]> rows)
        {
            var table = target.StartsWith("@") ? "temp." + Translator.Q(Translator.TableVarName(target)) : Translator.Q(target);
            var colSql = cols != null ? " (" + string.Join(", ", cols.Select(Translator.Q)) + ")" : "";
            foreach (var r in rows)
            {
                var vals = r.Select(v => v switch
                {
                    null => "NULL",
                    string s => SqlLit(s),
                    byte[] b => "X'" + Convert.ToHexString(b) + "'",
                    double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                    _ => Convert.ToString(v, System.Globalization.CultureInfo.InvariantCulture)
                });
                Exec("INSERT INTO " + table + colSql + " VALUES (" + string.Join(", ", vals) + ")");
            }
        }

        void FinishResult(List<Token> t, List<Column> cols, List<object[]> rows)
        {
            Dictionary<int, SqlType> hints = null;
            for (var i = 0; i < cols.Count; i++)
            {
                if (cols[i].Type == null)
                {
                    hints ??= Translator.SelectHints(t, v => LookupVar(v)?.Type);
                    var k = i;
                    cols[i].Type = hints.TryGetValue(i, out var h) ? h : ValueConvert.Infer(rows.Select(r => r[k]));
                }
                var n = cols[i].Name ?? "";
                if (n.IndexOfAny(new[] { '(', ')', ' ', '\'', '+', '*', '/', '@', '-' }) >= 0) cols[i].Name = "";
                foreach (var r in rows) r[i] = ValueConvert.ToClr(r[i], cols[i].Type);
            }
        }

        /// <summary>SELECT @a = expr, @b = expr ... : assigns from the last row, sends nothing.</summary>
        bool TryAssignSelect(List<Token> t)
        {
            if (t.Count < 3 || t[1].Kind != TokKind.Variable || !(t[2].IsOp("=") || t[2].IsOp("+="))) return false;
            var end = 1; var d = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].Kind == TokKind.LParen) d++; else if (t[end].Kind == TokKind.RParen) d--;
                else if (d == 0 && (t[end].Is("FROM") || t[end].Is("WHERE") || t[end].Is("ORDER") || t[end].Is("GROUP"))) break;
            }
            var items = Parser.SplitTop(t.GetRange(1, end - 1), TokKind.Comma);
            var names = new List<string>();
            var adds = new List<bool>();
            var rewritten = new List<Token> { t[0] };
            foreach (var item in items)
            {
                if (rewritten.Count > 1) rewritten.Add(new Token(TokKind.Comma, ","));
                names.Add(item[0].Text);
                adds.Add(item[1].IsOp("+="));
                rewritten.AddRange(item.Skip(2));
            }
            rewritten.AddRange(t.Skip(end));
            var rows = new List<object[]>();
            Run(_tr.Statement(rewritten, out _), null, rows, out _, out _);
            _rowCount = rows.Count;
            if (rows.Count == 0) return true;
            var last = rows[^1];
            for (var i = 0; i < names.Count; i++)
            {
                var v = LookupVar(names[i]) ?? throw new SqlServerException(137, 15, $"Must declare the scalar variable \"{names[i]}\".");
                if (!adds[i]) { v.Value = Coerce(last[i], v.Type); continue; }
                // SELECT @v += expr ... : folds every row into the variable, in row order
                foreach (var r in rows)
                    v.Value = Coerce(v.Value == null || r[i] == null ? null
                        : v.Value is string || r[i] is string ? (object)(ValueConvert.ToText(v.Value) + ValueConvert.ToText(r[i]))
                        : v.Value is double || r[i] is double ? Convert.ToDouble(v.Value) + Convert.ToDouble(r[i]) : (object)(Convert.ToInt64(v.Value) + Convert.ToInt64(r[i])), v.Type);
            }
            return true;
        }

        /// <summary>SELECT ... INTO #t FROM ... becomes CREATE TEMP TABLE ... AS SELECT.</summary>
        List<Token> SelectInto(List<Token> t)
        {
            var d = 0;
            for (var i = 1; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++; else if (t[i].Kind == TokKind.RParen) d--;
                else if (d == 0 && t[i].Is("FROM")) return t;
                else if (d == 0 && t[i].Is("INTO") && i + 1 < t.Count)
                {
                    var target = t[i + 1];
                    var sel = t.Take(i).Concat(t.Skip(i + 2)).ToList();
                    var sql = "CREATE " + (target.Text.StartsWith("#") ? "TEMP " : "") + "TABLE " + Translator.Q(target.Text) + " AS " + _tr.Statement(sel, out _);
                    Exec(sql);
                    _rowCount = raw.sqlite3_changes(_h);
                    return new List<Token> { new Token(TokKind.Word, "SELECT"), new Token(TokKind.Number, "1"), new Token(TokKind.Word, "WHERE"), new Token(TokKind.Number, "0") };
                }
            }
            return t;
        }

        void InsertBulk(List<Token> t)
        {
            var n = _tr.NormalizeNames(t);
            var table = n[2].Text;
            var cols = new List<string>();
            var open = n.FindIndex(x => x.Kind == TokKind.LParen);
            if (open > 0)
            {
                var d = 0; var inner = new List<Token>();
                for (var i = open; i < n.Count; i++)
                {
                    if (n[i].Kind == TokKind.LParen) d++;
                    else if (n[i].Kind == TokKind.RParen && --d == 0) break;
                    if (i > open) inner.Add(n[i]);
                }
                foreach (var part in Parser.SplitTop(inner, TokKind.Comma)) if (part.Count > 0) cols.Add(part[0].Text);
            }
            _pendingBulk = (table, cols);
        }
    }
}
