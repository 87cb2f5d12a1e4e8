// Stands in for Microsoft SQL Server: rewrites the T-SQL the program sends into SQLite SQL.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed class Translator
    {
        readonly Func<string, bool> _isTableVar;
        readonly HashSet<string> _schemas;
        public Translator(Func<string, bool> isTableVar, HashSet<string> schemas) { _isTableVar = isTableVar; _schemas = schemas; }

        public static string TableVarName(string v) => "__tv_" + v.TrimStart('@').ToLowerInvariant();
        public static string ParamName(string v) => "@" + v.TrimStart('@').ToLowerInvariant();

        static readonly HashSet<string> HintWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        { "NOLOCK","READPAST","UPDLOCK","ROWLOCK","HOLDLOCK","TABLOCK","TABLOCKX","PAGLOCK","XLOCK","READCOMMITTED","READUNCOMMITTED","SERIALIZABLE","REPEATABLEREAD","FORCESEEK","FORCESCAN","INDEX","NOWAIT","READCOMMITTEDLOCK","SNAPSHOT" };

        static readonly Dictionary<string, string> Renames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["ISNULL"] = "ifnull", ["LEN"] = "__len", ["SUBSTRING"] = "substr", ["COUNT_BIG"] = "count", ["GETUTCDATE"] = "__getutcdate",
            ["GETDATE"] = "__getdate", ["SYSDATETIME"] = "__sysdatetime", ["SYSUTCDATETIME"] = "__sysutcdatetime", ["NEWID"] = "__newid", ["NEWSEQUENTIALID"] = "__newid",
            ["JSON_VALUE"] = "__json_value", ["CHARINDEX"] = "__charindex", ["QUOTENAME"] = "__quotename", ["LEFT"] = "__left", ["RIGHT"] = "__right",
            ["DATALENGTH"] = "__datalength", ["YEAR"] = "__year", ["MONTH"] = "__month", ["DAY"] = "__day", ["CEILING"] = "__ceiling", ["FLOOR"] = "__floor",
            ["POWER"] = "__power", ["SPACE"] = "__space", ["REPLICATE"] = "__replicate", ["SERVERPROPERTY"] = "__serverproperty", ["ISJSON"] = "json_valid",
            ["NCHAR"] = "char", ["SYSDATETIMEOFFSET"] = "__sysdatetimeoffset", ["DATEADD"] = "__dateadd", ["DATEDIFF"] = "__datediff", ["DATEPART"] = "__datepart",
            ["DATENAME"] = "__datepart", ["DATEDIFF_BIG"] = "__datediff", ["EOMONTH"] = "__eomonth", ["STR"] = "__str", ["FORMAT"] = "__format",
        };

        static readonly Dictionary<string, string> NoArgValues = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            ["SCOPE_IDENTITY"] = "@__scope_identity", ["DB_NAME"] = "@__db_name", ["ERROR_MESSAGE"] = "@__error_message", ["ERROR_NUMBER"] = "@__error_number",
            ["ERROR_SEVERITY"] = "@__error_severity", ["ERROR_STATE"] = "@__error_state", ["ERROR_LINE"] = "1", ["ERROR_PROCEDURE"] = "NULL",
            ["SUSER_SNAME"] = "'sa'", ["USER_NAME"] = "'dbo'", ["SUSER_NAME"] = "'sa'", ["HOST_NAME"] = "'localhost'", ["APP_NAME"] = "''", ["@@SPID"] = "@__spid",
            ["XACT_STATE"] = "@__xact_state", ["SCHEMA_NAME"] = "'dbo'", ["USER_ID"] = "1",
        };

        // ---------------------------------------------------------------- names

        bool IsSchema(string s) => s != null && (s.Equals("dbo", StringComparison.OrdinalIgnoreCase) || s.Equals("sys", StringComparison.OrdinalIgnoreCase)
            || s.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase) || _schemas.Contains(s));

        string TableName(string schema, string name)
        {
            if (schema == null || schema.Equals("dbo", StringComparison.OrdinalIgnoreCase) || schema == "") return name;
            if (schema.Equals("sys", StringComparison.OrdinalIgnoreCase)) return "sys." + name.ToLowerInvariant();
            if (schema.Equals("INFORMATION_SCHEMA", StringComparison.OrdinalIgnoreCase)) return "INFORMATION_SCHEMA." + name.ToUpperInvariant();
            return schema + "." + name;
        }

        /// <summary>Joins multi-part names into SQLite names (dbo dropped, other schemas folded into the table name).</summary>
        public List<Token> NormalizeNames(List<Token> src)
        {
            var res = new List<Token>();
            for (var i = 0; i < src.Count; i++)
            {
                var t = src[i];
                if (t.IsIdent && i + 1 < src.Count && src[i + 1].Kind == TokKind.Dot && (i == 0 || src[i - 1].Kind != TokKind.Dot))
                {
                    var parts = new List<string> { t.Text };
                    var j = i + 1;
                    while (j < src.Count && src[j].Kind == TokKind.Dot)
                    {
                        if (j + 1 < src.Count && src[j + 1].IsIdent) { parts.Add(src[j + 1].Text); j += 2; }
                        else if (j + 1 < src.Count && src[j + 1].Kind == TokKind.Dot) { parts.Add(""); j += 1; }
                        else if (j + 1 < src.Count && src[j + 1].IsOp("*")) { parts.Add("*"); j += 2; }
                        else break;
                    }
                    if (j < src.Count && src[j].Kind == TokKind.LParen && parts.Count == 2 && IsSchema(parts[0])
                        && !(i > 0 && _schemas.Contains(parts[0]) && (src[i - 1].Is("TABLE") || src[i - 1].Is("INTO") || src[i - 1].Is("REFERENCES") || src[i - 1].Is("ON"))))
                    {
                        // dbo.fn(...)
                        res.Add(new Token(TokKind.Word, parts[1])); i = j - 1; continue;
                    }
                    if (parts.Count == 4) parts.RemoveAt(0);
                    if (parts.Count == 3)
                    {
                        if (IsSchema(parts[0]) && parts[1] != "") { Add(res, TableName(parts[0], parts[1]), parts[2]); }
                        else { Add(res, TableName(parts[1], parts[2]), null); }
                    }
                    else if (parts.Count == 2 && IsSchema(parts[0])) Add(res, TableName(parts[0], parts[1]), null);
                    else Add(res, parts[0], parts[1]);
                    i = j - 1;
                    continue;
                }
                if (t.Kind == TokKind.Word && (t.Is("sysobjects") || t.Is("sysindexes") || t.Is("syscolumns")) && (i == 0 || src[i - 1].Kind != TokKind.Dot))
                { res.Add(new Token(TokKind.Quoted, t.Text.ToLowerInvariant())); continue; }
                res.Add(t);
            }
            return res;
        }

        static void Add(List<Token> res, string a, string b)
        {
            res.Add(new Token(TokKind.Quoted, a));
            if (b != null)
            {
                res.Add(new Token(TokKind.Dot, "."));
                res.Add(b == "*" ? new Token(TokKind.Op, "*") : new Token(TokKind.Quoted, b));
            }
        }

        // ---------------------------------------------------------------- list transforms

        static int MatchParen(List<Token> t, int open)
        {
            var d = 0;
            for (var i = open; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++;
                else if (t[i].Kind == TokKind.RParen && --d == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>End (exclusive) of the SELECT starting at i: where its enclosing paren closes or a set operator at its depth starts.</summary>
        static int SelectEnd(List<Token> t, int i)
        {
            var d = 0;
            for (var k = i + 1; k < t.Count; k++)
            {
                if (t[k].Kind == TokKind.LParen) d++;
                else if (t[k].Kind == TokKind.RParen) { if (d == 0) return k; d--; }
                else if (d == 0 && (t[k].Is("UNION") || t[k].Is("EXCEPT") || t[k].Is("INTERSECT") || t[k].Kind == TokKind.Semicolon)) return k;
            }
            return t.Count;
        }

        static List<Token> W(params string[] words) => words.Select(w => new Token(TokKind.Word, w)).ToList();

        public static void RemoveHints(List<Token> t)
        {
            for (var i = 0; i < t.Count; i++)
            {
                if (t[i].Is("WITH") && i + 2 < t.Count && t[i + 1].Kind == TokKind.LParen && HintWords.Contains(t[i + 2].Text ?? ""))
                { var e = MatchParen(t, i + 1); t.RemoveRange(i, e - i + 1); i--; continue; }
                if (t[i].Kind == TokKind.LParen && i > 0 && t[i - 1].IsIdent && i + 2 < t.Count && t[i + 1].Kind == TokKind.Word && HintWords.Contains(t[i + 1].Text) && t[i + 2].Kind == TokKind.RParen
                    && !t[i + 1].Is("INDEX"))
                { t.RemoveRange(i, 3); i--; continue; }
                if (t[i].Is("OPTION") && i + 1 < t.Count && t[i + 1].Kind == TokKind.LParen)
                { var e = MatchParen(t, i + 1); t.RemoveRange(i, e - i + 1); i--; }
            }
        }

        /// <summary>(VALUES (...), ...) [AS] a (c1, c2): SQLite names no derived columns (and loses VALUES' own names when a row refers
        /// to an outer query), so it becomes (SELECT x AS c1, y AS c2 UNION ALL SELECT ...) a.</summary>
        public static void RewriteValuesAliases(List<Token> t)
        {
            for (var i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].Kind != TokKind.LParen || !t[i + 1].Is("VALUES")) continue;
                var e = MatchParen(t, i);
                var a = e + 1;
                if (a < t.Count && t[a].Is("AS")) a++;
                if (a + 1 >= t.Count || !t[a].IsIdent || t[a + 1].Kind != TokKind.LParen) continue;
                var ce = MatchParen(t, a + 1);
                var cols = Parser.SplitTop(t.GetRange(a + 2, ce - a - 2), TokKind.Comma).Where(c => c.Count > 0).Select(c => c[0].Text).ToList();
                var rows = Parser.SplitTop(t.GetRange(i + 2, e - i - 2), TokKind.Comma).Where(r => r.Count > 2).ToList();
                var rep = new List<Token> { new Token(TokKind.LParen, "(") };
                for (var r = 0; r < rows.Count; r++)
                {
                    if (r > 0) { rep.Add(new Token(TokKind.Word, "UNION")); rep.Add(new Token(TokKind.Word, "ALL")); }
                    rep.Add(new Token(TokKind.Word, "SELECT"));
                    var vals = Parser.SplitTop(rows[r].GetRange(1, rows[r].Count - 2), TokKind.Comma);
                    for (var k = 0; k < vals.Count; k++)
                    {
                        if (k > 0) rep.Add(new Token(TokKind.Comma, ","));
                        rep.AddRange(vals[k]);
                        if (r == 0 && k < cols.Count) { rep.Add(new Token(TokKind.Word, "AS")); rep.Add(new Token(TokKind.Quoted, cols[k])); }
                    }
                }
                rep.Add(new Token(TokKind.RParen, ")"));
                rep.Add(t[a]);
                t.RemoveRange(i, ce - i + 1);
                t.InsertRange(i, rep);
            }
        }

        /// <summary>OUTER APPLY (SELECT TOP (1) items FROM ...) AS a: SQLite has no lateral join, so each a.col of the statement becomes
        /// the correlated subquery (SELECT TOP (1) item FROM ...), NULL when no row matches, and the APPLY is dropped.</summary>
        public static void RewriteOuterApply(List<Token> t)
        {
            for (var i = 0; i + 3 < t.Count; i++)
            {
                if (!t[i].Is("OUTER") || !t[i + 1].Is("APPLY") || t[i + 2].Kind != TokKind.LParen || !t[i + 3].Is("SELECT")) continue;
                var e = MatchParen(t, i + 2);
                var k = i + 4;
                var top = TakeTopOne(t, ref k);
                var from = FindTop(t, k, "FROM");
                if (top == null || from < 0 || from > e || e + 2 >= t.Count || !t[e + 1].Is("AS") || !t[e + 2].IsIdent) continue;
                var items = new Dictionary<string, List<Token>>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in Parser.SplitTop(t.GetRange(k, from - k), TokKind.Comma))
                    items[item[^1].Text] = item.Count > 2 && item[^2].Is("AS") ? item.GetRange(0, item.Count - 2) : item;
                var body = t.GetRange(from, e - from);
                var alias = t[e + 2].Text;
                t.RemoveRange(i, e + 3 - i);
                for (var r = 0; r + 2 < t.Count; r++)
                {
                    if (!t[r].IsIdent || !string.Equals(t[r].Text, alias, StringComparison.OrdinalIgnoreCase) || t[r + 1].Kind != TokKind.Dot || !items.TryGetValue(t[r + 2].Text, out var expr)) continue;
                    var sub = new List<Token> { new Token(TokKind.LParen, "("), new Token(TokKind.Word, "SELECT") };
                    sub.AddRange(top); sub.AddRange(expr); sub.AddRange(body); sub.Add(new Token(TokKind.RParen, ")"));
                    t.RemoveRange(r, 3); t.InsertRange(r, sub); r += sub.Count - 1;
                }
                i--;
            }
        }

        /// <summary>TOP (1) or TOP 1 at k: its tokens (k moved past them), else null.</summary>
        static List<Token> TakeTopOne(List<Token> t, ref int k)
        {
            if (!t[k].Is("TOP")) return null;
            var paren = t[k + 1].Kind == TokKind.LParen;
            var n = paren ? 4 : 2;
            if (t[k + n - (paren ? 2 : 1)].Text != "1" || paren && t[k + 3].Kind != TokKind.RParen) return null;
            k += n;
            return t.GetRange(k - n, n);
        }

        public static void RewriteTopAndOffset(List<Token> t)
        {
            while (true)
            {
                var idx = -1;
                for (var i = t.Count - 1; i >= 0; i--)
                {
                    if (!t[i].Is("SELECT")) continue;
                    var k = i + 1;
                    if (k < t.Count && (t[k].Is("DISTINCT") || t[k].Is("ALL"))) k++;
                    if (k < t.Count && t[k].Is("TOP")) { idx = i; break; }
                }
                if (idx < 0) break;
                var top = idx + 1;
                if (t[top].Is("DISTINCT") || t[top].Is("ALL")) top++;
                List<Token> limit; int after;
                if (t[top + 1].Kind == TokKind.LParen) { var e = MatchParen(t, top + 1); limit = t.GetRange(top + 2, e - top - 2); after = e + 1; }
                else { limit = new List<Token> { t[top + 1] }; after = top + 2; }
                if (after < t.Count && t[after].Is("PERCENT")) after++;
                if (after + 1 < t.Count && t[after].Is("WITH") && t[after + 1].Is("TIES")) after += 2;
                t.RemoveRange(top, after - top);
                var end = SelectEnd(t, idx);
                var ins = new List<Token> { new Token(TokKind.Word, "LIMIT"), new Token(TokKind.LParen, "(") };
                ins.AddRange(limit); ins.Add(new Token(TokKind.RParen, ")"));
                t.InsertRange(end, ins);
            }
            for (var i = 0; i < t.Count; i++)
            {
                if (!t[i].Is("OFFSET")) continue;
                var j = i + 1; var d = 0;
                while (j < t.Count && !(d == 0 && (t[j].Is("ROWS") || t[j].Is("ROW")))) { if (t[j].Kind == TokKind.LParen) d++; if (t[j].Kind == TokKind.RParen) d--; j++; }
                if (j >= t.Count) continue;
                var offset = t.GetRange(i + 1, j - i - 1);
                var end = j + 1;
                List<Token> fetch = null;
                if (end + 1 < t.Count && t[end].Is("FETCH"))
                {
                    var k = end + 2; var f = k;
                    while (k < t.Count && !(t[k].Is("ROWS") || t[k].Is("ROW"))) k++;
                    fetch = t.GetRange(f, k - f);
                    end = k + 2; // ROWS ONLY
                }
                var rep = new List<Token> { new Token(TokKind.Word, "LIMIT"), new Token(TokKind.LParen, "(") };
                if (fetch != null) rep.AddRange(fetch); else rep.Add(new Token(TokKind.Number, "-1"));
                rep.Add(new Token(TokKind.RParen, ")")); rep.Add(new Token(TokKind.Word, "OFFSET")); rep.Add(new Token(TokKind.LParen, "("));
                rep.AddRange(offset); rep.Add(new Token(TokKind.RParen, ")"));
                t.RemoveRange(i, Math.Min(end, t.Count) - i);
                t.InsertRange(i, rep);
                i += rep.Count;
            }
        }

        // ---------------------------------------------------------------- statements

        /// <summary>Rewrites one DML statement into SQLite form.</summary>
        /// <summary>Target (and its columns) of the last statement's OUTPUT ... INTO, else null.</summary>
        public string OutputInto;
        public List<string> OutputIntoColumns;
        /// <summary>Variables the last UPDATE's SET @v = expr assigns, from the RETURNING values in this order, else null.</summary>
        public List<string> SetVariables;
        string _setValues;

        public string Statement(List<Token> src, out bool returnsRows)
        {
            OutputInto = null; OutputIntoColumns = null; SetVariables = null;
            var t = NormalizeNames(src);
            RemoveHints(t);
            RewriteValuesAliases(t);
            RewriteOuterApply(t);
            var head = t[0].Upper;
            returnsRows = head == "SELECT" || head == "WITH" && t.Any(x => x.Is("SELECT"));
            if (head == "TRUNCATE") return "DELETE FROM " + Emit(t.Skip(2).ToList());
            var withPrefix = new List<Token>();
            if (head == "WITH")
            {
                // keep the CTE, rewrite the statement after it
                var i = 1; var d = 0;
                for (; i < t.Count; i++)
                {
                    if (t[i].Kind == TokKind.LParen) d++; else if (t[i].Kind == TokKind.RParen) d--;
                    else if (d == 0 && (t[i].Is("SELECT") || t[i].Is("UPDATE") || t[i].Is("DELETE") || t[i].Is("INSERT")) && t[i - 1].Kind == TokKind.RParen) break;
                }
                withPrefix = t.GetRange(0, i); t = t.GetRange(i, t.Count - i); head = t.Count > 0 ? t[0].Upper : "";
            }
            string returning = null;
            var outIdx = t.FindIndex(x => x.Is("OUTPUT"));
            if (outIdx > 0 && (head == "INSERT" || head == "UPDATE" || head == "DELETE"))
            {
                var e = outIdx + 1; var d = 0;
                while (e < t.Count && !(d == 0 && (t[e].Is("VALUES") || t[e].Is("SELECT") || t[e].Is("FROM") || t[e].Is("WHERE") || t[e].Is("INTO") || t[e].Is("DEFAULT"))))
                { if (t[e].Kind == TokKind.LParen) d++; if (t[e].Kind == TokKind.RParen) d--; e++; }
                var cols = t.GetRange(outIdx + 1, e - outIdx - 1)
                    .Where((x, k) => true).ToList();
                for (var k = 0; k < cols.Count; k++)
                    if (cols[k].IsIdent && (cols[k].Text.Equals("INSERTED", StringComparison.OrdinalIgnoreCase) || cols[k].Text.Equals("DELETED", StringComparison.OrdinalIgnoreCase))
                        && k + 1 < cols.Count && cols[k + 1].Kind == TokKind.Dot) { cols.RemoveRange(k, 2); k--; }
                if (e < t.Count && t[e].Is("INTO") && head != "INSERT" || e < t.Count && t[e].Is("INTO") && e + 1 < t.Count && t[e + 1].Kind == TokKind.Variable)
                {
                    // OUTPUT ... INTO target [(cols)]: the rows go to the target, not to the client
                    OutputInto = t[e + 1].Text;
                    var ie = e + 2;
                    if (ie < t.Count && t[ie].Kind == TokKind.LParen) { var ce = MatchParen(t, ie); OutputIntoColumns = Parser.SplitTop(t.GetRange(ie + 1, ce - ie - 1), TokKind.Comma).Select(x => x[0].Text).ToList(); ie = ce + 1; }
                    e = ie;
                }
                t.RemoveRange(outIdx, e - outIdx);
                returning = Emit(cols);
                returnsRows = true;
            }
            RewriteTopAndOffset(t);
            string sql;
            if (head == "INSERT")
            {
                if (!t[1].Is("INTO")) t.Insert(1, new Token(TokKind.Word, "INTO"));
                sql = Emit(t);
            }
            else if (head == "UPDATE") sql = Update(t);
            else if (head == "DELETE") sql = Delete(t);
            else sql = Emit(t);
            if (SetVariables != null && returning != null) SetVariables = null; // OUTPUT's rows go to the client
            else if (SetVariables != null) returning = _setValues;
            if (returning != null) sql += " RETURNING " + returning;
            return withPrefix.Count > 0 ? Emit(withPrefix) + " " + sql : sql;
        }

        List<Token> TakeTop(List<Token> t, ref int i)
        {
            if (i < t.Count && t[i].Is("TOP"))
            {
                List<Token> lim;
                if (t[i + 1].Kind == TokKind.LParen) { var e = MatchParen(t, i + 1); lim = t.GetRange(i + 2, e - i - 2); i = e + 1; }
                else { lim = new List<Token> { t[i + 1] }; i += 2; }
                if (i < t.Count && t[i].Is("PERCENT")) i++;
                return lim;
            }
            return null;
        }

        static int FindTop(List<Token> t, int from, params string[] words)
        {
            var d = 0;
            for (var i = from; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++;
                else if (t[i].Kind == TokKind.RParen) d--;
                else if (d == 0 && words.Any(w => t[i].Is(w))) return i;
            }
            return -1;
        }

        /// <summary>Finds the real table behind an alias in a FROM clause.</summary>
        static string ResolveAlias(List<Token> from, string alias, out bool aliasIsTable)
        {
            aliasIsTable = false;
            for (var i = 0; i < from.Count; i++)
            {
                if (!from[i].IsIdent || (i > 0 && from[i - 1].Kind == TokKind.Dot) || (i + 1 < from.Count && from[i + 1].Kind == TokKind.Dot)) continue;
                var j = i + 1;
                if (j < from.Count && from[j].Is("AS")) j++;
                if (j < from.Count && from[j].IsIdent && string.Equals(from[j].Text, alias, StringComparison.OrdinalIgnoreCase) && from[i].Kind == TokKind.Quoted | !IsKeyword(from[i].Text))
                    return from[i].Text;
                if (string.Equals(from[i].Text, alias, StringComparison.OrdinalIgnoreCase) && (i == 0 || from[i - 1].Is("JOIN") || from[i - 1].Kind == TokKind.Comma || from[i - 1].Is("FROM")))
                { aliasIsTable = true; return alias; }
            }
            return null;
        }

        /// <summary>The alias a table carries in a FROM clause (UPDATE T ... FROM T a: T means a).</summary>
        static string TableAlias(List<Token> from, string table)
        {
            for (var i = 0; i + 1 < from.Count; i++)
            {
                if (!from[i].IsIdent || !string.Equals(from[i].Text, table, StringComparison.OrdinalIgnoreCase)) continue;
                if (i > 0 && (from[i - 1].Kind == TokKind.Dot || !(from[i - 1].Is("JOIN") || from[i - 1].Kind == TokKind.Comma || from[i - 1].Is("FROM")))) continue;
                var j = i + 1;
                if (from[j].Is("AS")) j++;
                if (j < from.Count && from[j].IsIdent && (from[j].Kind == TokKind.Quoted || !IsKeyword(from[j].Text))) return from[j].Text;
            }
            return null;
        }

        static bool IsKeyword(string w) => new[] { "JOIN", "INNER", "LEFT", "RIGHT", "OUTER", "ON", "AND", "OR", "WHERE", "CROSS", "FULL", "AS", "SELECT", "FROM" }.Contains(w, StringComparer.OrdinalIgnoreCase);

        string Update(List<Token> t)
        {
            var i = 1;
            var top = TakeTop(t, ref i);
            var target = t[i].Text; i++;
            var setIdx = FindTop(t, i, "SET");
            var fromIdx = FindTop(t, setIdx, "FROM");
            var whereIdx = FindTop(t, setIdx, "WHERE");
            var setEnd = fromIdx >= 0 ? fromIdx : whereIdx >= 0 ? whereIdx : t.Count;
            var sets = t.GetRange(setIdx + 1, setEnd - setIdx - 1);
            // SET a.col = ... : drop the qualifier on the left side
            var parts = Parser.SplitTop(sets, TokKind.Comma);
            foreach (var p in parts)
                if (p.Count > 2 && p[1].Kind == TokKind.Dot && p[0].IsIdent) p.RemoveRange(0, 2);
            // SET @v = expr assigns the variable, not a column (an UPDATE with only these still touches its rows: rowversion)
            var vars = parts.Where(p => p.Count > 2 && p[0].Kind == TokKind.Variable && p[1].IsOp("=")).ToList();
            if (vars.Count > 0) { SetVariables = vars.Select(p => p[0].Text).ToList(); _setValues = string.Join(", ", vars.Select(p => Emit(p.Skip(2).ToList()))); parts = parts.Except(vars).ToList(); }
            var setSql = parts.Count == 0 ? "rowid = rowid" : string.Join(", ", parts.Select(p => Emit(p)));
            var where = whereIdx >= 0 ? t.GetRange(whereIdx + 1, t.Count - whereIdx - 1) : null;
            if (fromIdx < 0)
            {
                var sql = "UPDATE " + Q(target) + " SET " + setSql;
                if (top != null) return sql + " WHERE rowid IN (SELECT rowid FROM " + Q(target) + (where != null ? " WHERE " + Emit(where) : "") + " LIMIT (" + Emit(top) + "))";
                return where != null ? sql + " WHERE " + Emit(where) : sql;
            }
            var from = t.GetRange(fromIdx + 1, (whereIdx >= 0 ? whereIdx : t.Count) - fromIdx - 1);
            var real = ResolveAlias(from, target, out _);
            if (real != null && (from.Count == 2 || from.Count == 3 && from[1].Is("AS")) && string.Equals(from[^1].Text, target, StringComparison.OrdinalIgnoreCase))
            {
                // UPDATE a SET ... FROM T a WHERE ...: one table, no join
                var one = "UPDATE " + Q(real) + " AS " + Q(target) + " SET " + setSql;
                if (top != null) return one + " WHERE rowid IN (SELECT rowid FROM " + Q(real) + " AS " + Q(target) + (where != null ? " WHERE " + Emit(where) : "") + " LIMIT (" + Emit(top) + "))";
                return where != null ? one + " WHERE " + Emit(where) : one;
            }
            var instance = TableAlias(from, target);
            if (instance != null) { real = target; target = instance; }
            if (real == null)
                return "UPDATE " + Q(target) + " SET " + setSql + " FROM " + Emit(from) + (where != null ? " WHERE " + Emit(where) : "");
            var cond = "\"__u\".rowid = " + Q(target) + ".rowid";
            if (top != null)
                return "UPDATE " + Q(real) + " AS \"__u\" SET " + setSql + " FROM " + Emit(from) + " WHERE " + cond + (where != null ? " AND (" + Emit(where) + ")" : "")
                    + " AND \"__u\".rowid IN (SELECT " + Q(target) + ".rowid FROM " + Emit(from) + (where != null ? " WHERE " + Emit(where) : "") + " LIMIT (" + Emit(top) + "))";
            return "UPDATE " + Q(real) + " AS \"__u\" SET " + setSql + " FROM " + Emit(from) + " WHERE " + cond + (where != null ? " AND (" + Emit(where) + ")" : "");
        }

        string Delete(List<Token> t)
        {
            var i = 1;
            var top = TakeTop(t, ref i);
            if (t[i].Is("FROM")) i++;
            var target = t[i].Text; i++;
            // optional alias: DELETE FROM T a WHERE ...
            string alias = null;
            if (i < t.Count && t[i].Is("AS")) i++;
            if (i < t.Count && t[i].IsIdent && !t[i].Is("FROM") && !t[i].Is("WHERE")) { alias = t[i].Text; i++; }
            var fromIdx = FindTop(t, i, "FROM");
            var whereIdx = FindTop(t, i, "WHERE");
            var where = whereIdx >= 0 ? t.GetRange(whereIdx + 1, t.Count - whereIdx - 1) : null;
            if (fromIdx < 0)
            {
                var tbl = Q(target) + (alias != null ? " AS " + Q(alias) : "");
                if (top != null) return "DELETE FROM " + Q(target) + " WHERE rowid IN (SELECT rowid FROM " + tbl + (where != null ? " WHERE " + Emit(where) : "") + " LIMIT (" + Emit(top) + "))";
                if (alias != null) return "DELETE FROM " + Q(target) + " WHERE rowid IN (SELECT rowid FROM " + tbl + (where != null ? " WHERE " + Emit(where) : "") + ")";
                return "DELETE FROM " + Q(target) + (where != null ? " WHERE " + Emit(where) : "");
            }
            var from = t.GetRange(fromIdx + 1, (whereIdx >= 0 ? whereIdx : t.Count) - fromIdx - 1);
            var real = ResolveAlias(from, target, out _) ?? target;
            return "DELETE FROM " + Q(real) + " WHERE rowid IN (SELECT " + Q(target) + ".rowid FROM " + Emit(from) + (where != null ? " WHERE " + Emit(where) : "")
                + (top != null ? " LIMIT (" + Emit(top) + ")" : "") + ")";
        }

        public static string Q(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";

        // ---------------------------------------------------------------- expressions

        public string Expression(List<Token> src)
        {
            var t = NormalizeNames(src);
            RewriteValuesAliases(t);
            RewriteTopAndOffset(t);
            return Emit(t);
        }

        public static string SqliteType(SqlType st)
        {
            if (st == null) return "TEXT";
            switch (st.Kind)
            {
                case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt: case SqlKind.Bit: return "INTEGER";
                case SqlKind.Float: case SqlKind.Real: return "REAL";
                case SqlKind.Decimal: case SqlKind.Money: return "NUMERIC";
                case SqlKind.VarBinary: case SqlKind.Binary: return "BLOB";
                default: return "TEXT";
            }
        }

        static bool IsStringy(Token t) => t.Kind == TokKind.String;

        bool StringOperandBefore(List<Token> t, int i)
        {
            var p = t[i - 1];
            if (p.Kind == TokKind.String) return true;
            if (p.Kind == TokKind.RParen)
            {
                // find the function name for this paren
                var d = 0; var k = i - 1;
                for (; k >= 0; k--) { if (t[k].Kind == TokKind.RParen) d++; else if (t[k].Kind == TokKind.LParen && --d == 0) break; }
                if (k > 0 && t[k - 1].Kind == TokKind.Word)
                {
                    var f = t[k - 1].Upper;
                    if (f == "QUOTENAME" || f == "LTRIM" || f == "RTRIM" || f == "REPLACE" || f == "SUBSTRING" || f == "LEFT" || f == "RIGHT" || f == "UPPER" || f == "LOWER" || f == "JSON_VALUE" || f == "TRIM" || f == "FORMAT") return true;
                    if ((f == "CAST" || f == "CONVERT") && t.Skip(k).Take(i - k).Any(x => x.Is("varchar") || x.Is("nvarchar") || x.Is("char") || x.Is("nchar") || x.Is("sysname"))) return true;
                }
            }
            return false;
        }

        bool StringOperandAfter(List<Token> t, int i)
        {
            if (i + 1 >= t.Count) return false;
            var n = t[i + 1];
            if (n.Kind == TokKind.String) return true;
            if (n.Kind == TokKind.Word && i + 2 < t.Count && t[i + 2].Kind == TokKind.LParen)
            {
                var f = n.Upper;
                if (f == "QUOTENAME" || f == "LTRIM" || f == "RTRIM" || f == "REPLACE" || f == "SUBSTRING" || f == "UPPER" || f == "LOWER" || f == "JSON_VALUE") return true;
                if (f == "CAST" || f == "CONVERT")
                {
                    var e = MatchParen(t, i + 2);
                    return t.Skip(i + 2).Take(e - i - 2).Any(x => x.Is("varchar") || x.Is("nvarchar") || x.Is("char") || x.Is("nchar"));
                }
            }
            return false;
        }

        /// <summary>Set by the engine: string-typed variables, for '+' concatenation.</summary>
        public Func<string, bool> IsStringVar = _ => false;

        string CastTarget(List<Token> typeToks, string expr)
        {
            var st = SqlType.Parse(string.Join("", typeToks.Select(x => x.Kind == TokKind.Quoted ? x.Text : x.Text)));
            if (st == null) return expr;
            switch (st.Kind)
            {
                case SqlKind.Bit: return "__tobit(" + expr + ")";
                case SqlKind.DateTime: case SqlKind.DateTime2: case SqlKind.SmallDateTime: case SqlKind.Date: case SqlKind.DateTimeOffset:
                    return "__todatetime(" + expr + ", '" + st.Kind + "')";
                case SqlKind.Guid: return "upper(CAST(" + expr + " AS TEXT))";
                case SqlKind.Int: case SqlKind.BigInt: case SqlKind.SmallInt: case SqlKind.TinyInt: return "__toint(" + expr + ")";
                default: return "CAST(" + expr + " AS " + SqliteType(st) + ")";
            }
        }

        public string Emit(List<Token> t)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < t.Count; i++)
            {
                var tok = t[i];
                string s;
                switch (tok.Kind)
                {
                    case TokKind.String: s = "'" + tok.Text.Replace("'", "''") + "'"; break;
                    case TokKind.Binary: s = "X'" + (tok.Text.Length % 2 == 1 ? "0" : "") + tok.Text + "'"; break;
                    case TokKind.Quoted: s = Q(tok.Text); break;
                    case TokKind.Variable:
                        s = _isTableVar(tok.Text) ? Q(TableVarName(tok.Text)) : ParamName(tok.Text); break;
                    case TokKind.SysVariable:
                        s = NoArgValues.TryGetValue(tok.Text, out var nv) ? nv : "@__" + tok.Text.Substring(2).ToLowerInvariant(); break;
                    case TokKind.Op:
                        if (tok.Text == "+" && i > 0 && (StringOperandBefore(t, i) || StringOperandAfter(t, i)
                            || (t[i - 1].Kind == TokKind.Variable && IsStringVar(t[i - 1].Text)) || (i + 1 < t.Count && t[i + 1].Kind == TokKind.Variable && IsStringVar(t[i + 1].Text))))
                            s = "||";
                        else if (tok.Text == "!<") s = ">=";
                        else if (tok.Text == "!>") s = "<=";
                        else if (tok.Text.Length == 2 && tok.Text[1] == '=' && "+-*/%&|^".IndexOf(tok.Text[0]) >= 0) s = tok.Text;
                        else s = tok.Text;
                        break;
                    case TokKind.Word:
                    {
                        var u = tok.Upper;
                        var call = i + 1 < t.Count && t[i + 1].Kind == TokKind.LParen;
                        if (call && (u == "CAST" || u == "TRY_CAST"))
                        {
                            var e = MatchParen(t, i + 1);
                            var inner = t.GetRange(i + 2, e - i - 2);
                            var asIdx = -1; var d = 0;
                            for (var k = 0; k < inner.Count; k++) { if (inner[k].Kind == TokKind.LParen) d++; else if (inner[k].Kind == TokKind.RParen) d--; else if (d == 0 && inner[k].Is("AS")) asIdx = k; }
                            s = CastTarget(inner.Skip(asIdx + 1).ToList(), Emit(inner.Take(asIdx).ToList()));
                            i = e; break;
                        }
                        if (call && (u == "CONVERT" || u == "TRY_CONVERT"))
                        {
                            var e = MatchParen(t, i + 1);
                            var args = Parser.SplitTop(t.GetRange(i + 2, e - i - 2), TokKind.Comma);
                            s = CastTarget(args[0], Emit(args[1]));
                            i = e; break;
                        }
                        if (call && (u == "DATEADD" || u == "DATEDIFF" || u == "DATEPART" || u == "DATENAME" || u == "DATEDIFF_BIG") && i + 2 < t.Count && t[i + 2].Kind == TokKind.Word)
                        {
                            s = Renames[u] + "('" + t[i + 2].Text.ToLowerInvariant() + "'"; i += 2; break;
                        }
                        if (call && (u == "OBJECT_ID"))
                        {
                            var e = MatchParen(t, i + 1);
                            var args = Parser.SplitTop(t.GetRange(i + 2, e - i - 2), TokKind.Comma);
                            s = "(SELECT id FROM \"sysobjects\" WHERE name = __objname(" + Emit(args[0]) + ") COLLATE NOCASE)";
                            i = e; break;
                        }
                        if (call && u == "OBJECTPROPERTY")
                        {
                            var e = MatchParen(t, i + 1);
                            var args = Parser.SplitTop(t.GetRange(i + 2, e - i - 2), TokKind.Comma);
                            // the catalog columns get names of their own, so an outer "id" argument is not taken for the inner one
                            s = "(SELECT count(*) FROM (SELECT id AS __op_id, xtype AS __op_xtype FROM \"sysobjects\") WHERE __op_id = (" + Emit(args[0]) + ") AND (__op_xtype = 'U' OR " + Emit(args[1]) + " NOT LIKE 'IsUserTable'))";
                            i = e; break;
                        }
                        if (call && u == "SCHEMA_ID")
                        {
                            var e = MatchParen(t, i + 1);
                            s = "(SELECT schema_id FROM \"sys.schemas\" WHERE name = " + Emit(t.GetRange(i + 2, e - i - 2)) + " COLLATE NOCASE)";
                            i = e; break;
                        }
                        if (call && u == "SCHEMA_NAME" && i + 2 < t.Count && t[i + 2].Kind != TokKind.RParen)
                        {
                            var e = MatchParen(t, i + 1);
                            s = "(SELECT name FROM \"sys.schemas\" WHERE schema_id = " + Emit(t.GetRange(i + 2, e - i - 2)) + ")";
                            i = e; break;
                        }
                        if (call && u == "IDENT_CURRENT")
                        {
                            var e = MatchParen(t, i + 1);
                            s = "(SELECT seq FROM sqlite_sequence WHERE name = __objname(" + Emit(t.GetRange(i + 2, e - i - 2)) + "))";
                            i = e; break;
                        }
                        if (call && NoArgValues.TryGetValue(u, out var val) && i + 2 < t.Count && t[i + 2].Kind == TokKind.RParen) { s = val; i += 2; break; }
                        if (call && Renames.TryGetValue(u, out var rn)) { s = rn; break; }
                        if (u == "CURRENT_TIMESTAMP") { s = "__getdate()"; break; }
                        if (u == "COLLATE" && i + 1 < t.Count)
                        {
                            var c = t[i + 1].Text.ToUpperInvariant();
                            s = "COLLATE " + (c.Contains("_CS") || c.Contains("BIN") ? "BINARY" : "NOCASE"); i++; break;
                        }
                        s = tok.Text;
                        break;
                    }
                    default: s = tok.Text; break;
                }
                if (sb.Length > 0 && tok.Kind != TokKind.Dot && !(i > 0 && t[i - 1].Kind == TokKind.Dot) && tok.Kind != TokKind.Comma && tok.Kind != TokKind.RParen
                    && !(tok.Kind == TokKind.LParen && i > 0 && t[i - 1].Kind == TokKind.Word))
                    sb.Append(' ');
                sb.Append(s);
            }
            return sb.ToString();
        }

        // ---------------------------------------------------------------- result type hints

        /// <summary>Types of the outermost select list's items that SQLite cannot tell (casts, counts, aliases of those).</summary>
        public static Dictionary<int, SqlType> SelectHints(List<Token> t, Func<string, SqlType> varType)
        {
            var aliasTypes = new Dictionary<string, SqlType>(StringComparer.OrdinalIgnoreCase);
            var outer = new Dictionary<int, SqlType>();
            var firstSelect = -1; var depthAtFirst = int.MaxValue;
            var d = 0;
            var selects = new List<(int idx, int depth)>();
            for (var i = 0; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++; else if (t[i].Kind == TokKind.RParen) d--;
                else if (t[i].Is("SELECT") || t[i].Is("RETURNING")) { selects.Add((i, d)); if (d < depthAtFirst) { depthAtFirst = d; firstSelect = i; } }
            }
            foreach (var (idx, depth) in selects.OrderByDescending(s => s.depth))
            {
                var items = SelectItems(t, idx);
                for (var n = 0; n < items.Count; n++)
                {
                    var (expr, alias) = items[n];
                    var ty = ExprType(expr, aliasTypes, varType);
                    if (ty != null && alias != null) aliasTypes[alias] = ty;
                    if (idx == firstSelect && ty != null) outer[n] = ty;
                }
            }
            return outer;
        }

        static List<(List<Token>, string)> SelectItems(List<Token> t, int sel)
        {
            var i = sel + 1;
            if (i < t.Count && (t[i].Is("DISTINCT") || t[i].Is("ALL"))) i++;
            if (i < t.Count && t[i].Is("TOP")) { i++; if (t[i].Kind == TokKind.LParen) i = MatchParen(t, i) + 1; else i++; }
            var end = i; var d = 0;
            for (; end < t.Count; end++)
            {
                if (t[end].Kind == TokKind.LParen) d++;
                else if (t[end].Kind == TokKind.RParen) { if (d == 0) break; d--; }
                else if (d == 0 && (t[end].Is("FROM") || t[end].Is("INTO") || t[end].Is("WHERE") || t[end].Is("UNION") || t[end].Is("ORDER") || t[end].Is("GROUP") || t[end].Kind == TokKind.Semicolon)) break;
            }
            var res = new List<(List<Token>, string)>();
            foreach (var item in Parser.SplitTop(t.GetRange(i, end - i), TokKind.Comma))
            {
                if (item.Count == 0) continue;
                string alias = null; var expr = item;
                if (item.Count >= 3 && item[^2].Is("AS") && item[^1].IsIdent) { alias = item[^1].Text; expr = item.Take(item.Count - 2).ToList(); }
                else if (item.Count >= 2 && item[^1].IsIdent && item[^2].Kind != TokKind.Dot && !item[^1].Is("END") && item[^2].Kind != TokKind.Op) { alias = item[^1].Text; expr = item.Take(item.Count - 1).ToList(); }
                else if (item.Count >= 3 && item[0].Kind == TokKind.Variable && item[1].IsOp("=")) { expr = item.Skip(2).ToList(); }
                else if (item[^1].IsIdent) alias = item[^1].Text;
                res.Add((expr, alias));
            }
            return res;
        }

        static SqlType ExprType(List<Token> e, Dictionary<string, SqlType> aliases, Func<string, SqlType> varType)
        {
            if (e.Count == 0) return null;
            var f = e[0];
            if ((f.Is("CAST") || f.Is("TRY_CAST")) && e.Count > 1 && MatchParen(e, 1) == e.Count - 1)
            {
                var asIdx = e.FindLastIndex(x => x.Is("AS"));
                return SqlType.Parse(string.Join("", e.Skip(asIdx + 1).Take(e.Count - asIdx - 2).Select(x => x.Text)));
            }
            if ((f.Is("CONVERT") || f.Is("TRY_CONVERT")) && e.Count > 2 && MatchParen(e, 1) == e.Count - 1)
            {
                var args = Parser.SplitTop(e.GetRange(2, e.Count - 3), TokKind.Comma);
                return SqlType.Parse(string.Join("", args[0].Select(x => x.Text)));
            }
            if (f.Is("COUNT") && MatchParen(e, 1) == e.Count - 1) return SqlType.Of(SqlKind.Int);
            if (f.Is("COUNT_BIG")) return SqlType.Of(SqlKind.BigInt);
            if ((f.Is("GETUTCDATE") || f.Is("GETDATE") || f.Is("DATEADD")) && MatchParen(e, 1) == e.Count - 1) return SqlType.Of(SqlKind.DateTime);
            if (f.Is("NEWID")) return SqlType.Of(SqlKind.Guid);
            if (f.Is("CASE"))
            {
                var then = e.FindIndex(x => x.Is("THEN"));
                if (then > 0)
                {
                    var k = then + 1; var d = 0; var j = k;
                    for (; j < e.Count; j++) { if (e[j].Kind == TokKind.LParen) d++; else if (e[j].Kind == TokKind.RParen) d--; if (d == 0 && (e[j].Is("WHEN") || e[j].Is("ELSE") || e[j].Is("END"))) break; }
                    var r = ExprType(e.GetRange(k, j - k), aliases, varType);
                    if (r != null) return r;
                }
            }
            if (e.Count == 1 && f.Kind == TokKind.Variable) return varType(f.Text);
            if (e.Count == 1 && f.IsIdent && aliases.TryGetValue(f.Text, out var a0)) return a0;
            if (e.Count == 3 && e[1].Kind == TokKind.Dot && e[2].IsIdent && aliases.TryGetValue(e[2].Text, out var a)) return a;
            if (e.Count == 3 && f.Kind == TokKind.LParen) return ExprType(e.GetRange(1, 1), aliases, varType);
            return null;
        }
    }
}
