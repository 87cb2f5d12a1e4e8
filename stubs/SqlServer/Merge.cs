// Stands in for Microsoft SQL Server: MERGE statements, run as UPDATE/DELETE/INSERT over a temporary copy of the source rows.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Stubs.SqlServer
{
    public sealed partial class Engine
    {
        static int MergeMatch(List<Token> t, int open)
        {
            var d = 0;
            for (var i = open; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++;
                else if (t[i].Kind == TokKind.RParen && --d == 0) return i;
            }
            return t.Count - 1;
        }

        /// <summary>MERGE [INTO] target [WITH (...)] [AS] t USING (VALUES ...|SELECT ...)|table [AS] s [(cols)] ON cond WHEN ... THEN UPDATE|DELETE|INSERT.</summary>
        void Merge(List<Token> src)
        {
            var t = _tr.NormalizeNames(src);
            Translator.RemoveHints(t);
            var i = 1;
            if (t[i].Is("INTO")) i++;
            var target = t[i].Text; i++;
            if (t[i].Is("AS")) i++;
            var alias = target;
            if (!t[i].Is("USING")) { alias = t[i].Text; i++; }
            if (!t[i].Is("USING")) throw new SqlServerException(102, 15, "Incorrect syntax near the MERGE target.");
            i++;
            List<Token> body = null; string table = null;
            if (t[i].Kind == TokKind.LParen) { var e = MergeMatch(t, i); body = t.GetRange(i + 1, e - i - 1); i = e + 1; }
            else { table = t[i].Text; i++; }
            if (t[i].Is("AS")) i++;
            var srcAlias = t[i].Text; i++;
            List<string> srcCols = null;
            if (t[i].Kind == TokKind.LParen)
            {
                var e = MergeMatch(t, i);
                srcCols = Parser.SplitTop(t.GetRange(i + 1, e - i - 1), TokKind.Comma).Where(p => p.Count > 0).Select(p => p[0].Text).ToList();
                i = e + 1;
            }
            if (!t[i].Is("ON")) throw new SqlServerException(102, 15, "Incorrect syntax near the MERGE source.");
            // split the rest at the top-level WHEN keywords (CASE ... WHEN stays inside its expression)
            var parts = new List<List<Token>> { new List<Token>() };
            int depth = 0, caseDepth = 0;
            for (var k = i + 1; k < t.Count; k++)
            {
                var x = t[k];
                if (x.Kind == TokKind.Semicolon) break;
                if (x.Kind == TokKind.LParen) depth++;
                else if (x.Kind == TokKind.RParen) depth--;
                else if (x.Is("CASE")) caseDepth++;
                else if (x.Is("END") && caseDepth > 0) caseDepth--;
                else if (depth == 0 && caseDepth == 0 && x.Is("WHEN")) { parts.Add(new List<Token>()); continue; }
                else if (depth == 0 && caseDepth == 0 && x.Is("OUTPUT")) throw new SqlServerException(50000, 16, "MERGE ... OUTPUT is not supported by this server.");
                parts[^1].Add(x);
            }
            var on = _tr.Expression(parts[0]);
            var q = Translator.Q(alias); var sq = Translator.Q(srcAlias); var tq = Translator.Q(target);
            const string tmp = "temp.\"__merge_src\"";
            Exec("DROP TABLE IF EXISTS " + tmp);
            try
            {
                if (table != null) Exec("CREATE TEMP TABLE \"__merge_src\" AS SELECT * FROM " + Translator.Q(table));
                else if (srcCols == null) Exec("CREATE TEMP TABLE \"__merge_src\" AS " + _tr.Statement(body, out _));
                else
                {
                    Exec("CREATE TEMP TABLE \"__merge_src\" (" + string.Join(", ", srcCols.Select(Translator.Q)) + ")");
                    var ins = new List<Token> { new Token(TokKind.Word, "INSERT"), new Token(TokKind.Word, "INTO"), new Token(TokKind.Quoted, "__merge_src"), new Token(TokKind.LParen, "(") };
                    for (var c = 0; c < srcCols.Count; c++)
                    {
                        if (c > 0) ins.Add(new Token(TokKind.Comma, ","));
                        ins.Add(new Token(TokKind.Quoted, srcCols[c]));
                    }
                    ins.Add(new Token(TokKind.RParen, ")"));
                    ins.AddRange(body);
                    Run(_tr.Statement(ins, out _), null, null, out _, out _);
                }
                Exec("ALTER TABLE " + tmp + " ADD COLUMN \"__m\"");
                // which source rows match a target row, decided before any clause runs
                Run("UPDATE " + tmp + " AS " + sq + " SET \"__m\" = EXISTS (SELECT 1 FROM " + tq + " AS " + q + " WHERE " + on + ")", null, null, out _, out _);
                var total = 0;
                var done = new Dictionary<string, string>();
                foreach (var p in parts.Skip(1))
                {
                    var k = 0;
                    var not = p[k].Is("NOT"); if (not) k++;
                    k++; // MATCHED
                    if (p[k].Is("BY"))
                    {
                        if (p[k + 1].Is("SOURCE")) throw new SqlServerException(50000, 16, "MERGE ... WHEN NOT MATCHED BY SOURCE is not supported by this server.");
                        k += 2;
                    }
                    var then = p.FindIndex(k, x => x.Is("THEN"));
                    var cond = then > k && p[k].Is("AND") ? "(" + _tr.Expression(p.GetRange(k + 1, then - k - 1)) + ")" : "1";
                    // only the first clause of a kind whose condition holds acts on a row
                    var kind = not ? "n" : "m";
                    var filter = (not ? "\"__m\" = 0" : "\"__m\" = 1") + " AND " + cond + (done.TryGetValue(kind, out var prev) ? " AND NOT (" + prev + ")" : "");
                    done[kind] = prev == null ? cond : prev + " OR " + cond;
                    var action = p.GetRange(then + 1, p.Count - then - 1);
                    string sql;
                    if (action[0].Is("UPDATE"))
                    {
                        var sets = Parser.SplitTop(action.Skip(2).ToList(), TokKind.Comma).Where(s => s.Count > 0).Select(s =>
                        {
                            if (s.Count > 2 && s[1].Kind == TokKind.Dot) s = s.Skip(2).ToList();
                            return Translator.Q(s[0].Text) + " = " + _tr.Expression(s.Skip(2).ToList());
                        });
                        sql = "UPDATE " + tq + " AS " + q + " SET " + string.Join(", ", sets) + " FROM " + tmp + " AS " + sq + " WHERE (" + on + ") AND " + filter;
                    }
                    else if (action[0].Is("DELETE"))
                        sql = "DELETE FROM " + tq + " WHERE rowid IN (SELECT " + q + ".rowid FROM " + tq + " AS " + q + " JOIN " + tmp + " AS " + sq + " ON (" + on + ") WHERE " + filter + ")";
                    else if (action[0].Is("INSERT"))
                    {
                        var a = 1; var cols = "";
                        if (action[a].Kind == TokKind.LParen) { var e = MergeMatch(action, a); cols = " (" + _tr.Expression(action.GetRange(a + 1, e - a - 1)) + ")"; a = e + 1; }
                        if (action[a].Is("DEFAULT")) sql = "INSERT INTO " + tq + " DEFAULT VALUES";
                        else
                        {
                            var e = MergeMatch(action, a + 1);
                            sql = "INSERT INTO " + tq + cols + " SELECT " + _tr.Expression(action.GetRange(a + 2, e - a - 2)) + " FROM " + tmp + " AS " + sq + " WHERE " + filter;
                        }
                    }
                    else throw new SqlServerException(102, 15, "Incorrect syntax near '" + action[0].Text + "'.");
                    Run(sql, null, null, out var changes, out _);
                    total += changes;
                }
                _rowCount = total;
                _sink.RowCount(total, _nocount);
            }
            finally { Exec("DROP TABLE IF EXISTS " + tmp); }
        }
    }
}
