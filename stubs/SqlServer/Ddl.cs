// Stands in for Microsoft SQL Server: CREATE/ALTER/DROP statements turned into SQLite schema.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Stubs.SqlServer
{
    public static class Ddl
    {
        static int Match(List<Token> t, int open)
        {
            var d = 0;
            for (var i = open; i < t.Count; i++)
            {
                if (t[i].Kind == TokKind.LParen) d++;
                else if (t[i].Kind == TokKind.RParen && --d == 0) return i;
            }
            return t.Count - 1;
        }

        static List<string> ColumnList(List<Token> t, int open)
        {
            var e = Match(t, open);
            return Parser.SplitTop(t.GetRange(open + 1, e - open - 1), TokKind.Comma).Where(p => p.Count > 0).Select(p => p[0].Text).ToList();
        }

        static string Cols(IEnumerable<string> cols) => string.Join(", ", cols.Select(Translator.Q));

        public static void Execute(Engine e, List<Token> src)
        {
            var kw = src.Skip(1).FirstOrDefault(x => !x.Is("UNIQUE") && !x.Is("CLUSTERED") && !x.Is("NONCLUSTERED") && !x.Is("OR") && !x.Is("ALTER"))?.Upper;
            var verb = src[0].Upper;
            if ((verb == "CREATE" || verb == "ALTER") && (kw == "PROCEDURE" || kw == "PROC"))
            {
                var name = e.Tr.NormalizeNames(src.Skip(1).ToList()).First(x => !x.Is("PROCEDURE") && !x.Is("PROC") && !x.Is("OR") && !x.Is("ALTER")).Text;
                e.Exec("INSERT OR REPLACE INTO __procs(name, body) VALUES (" + Engine.SqlLit(name) + ", " + Engine.SqlLit(string.Join(" ", src)) + ")");
                return;
            }
            if (verb == "CREATE" && kw == "SCHEMA")
            {
                e.Exec("INSERT OR IGNORE INTO __schemas(name) VALUES (" + Engine.SqlLit(src[2].Text) + ")");
                e.Schemas.Add(src[2].Text);
                return;
            }
            if (verb == "DROP" && kw == "SCHEMA") { e.Exec("DELETE FROM __schemas WHERE name = " + Engine.SqlLit(src.Last().Text)); e.Schemas.Remove(src.Last().Text); return; }
            var t = e.Tr.NormalizeNames(src);
            if (verb == "CREATE" && kw == "TABLE") { e.Exec(CreateTable(e, t, null, false)); e.ReloadMetadata(); return; }
            if (verb == "CREATE" && kw == "INDEX") { e.Exec(CreateIndex(e, t)); return; }
            if (verb == "CREATE" && kw == "VIEW")
            {
                var asIdx = t.FindIndex(x => x.Is("AS"));
                e.Exec("CREATE VIEW " + Translator.Q(t[asIdx - 1].Text) + " AS " + e.Tr.Statement(t.Skip(asIdx + 1).ToList(), out _));
                return;
            }
            if (verb == "ALTER" && kw == "TABLE") { AlterTable(e, t); e.ReloadMetadata(); return; }
            if (verb == "ALTER" && kw == "INDEX") return;
            if (verb == "DROP")
            {
                var i = 2; var ifExists = false;
                if (t.Count > 3 && t[2].Is("IF") && t[3].Is("EXISTS")) { ifExists = true; i = 4; }
                var names = Parser.SplitTop(t.Skip(i).ToList(), TokKind.Comma);
                foreach (var n in names)
                {
                    if (n.Count == 0) continue;
                    switch (kw)
                    {
                        case "TABLE":
                            e.Exec("DROP TABLE " + (ifExists ? "IF EXISTS " : "") + Translator.Q(n[0].Text));
                            e.Exec("DELETE FROM __tds_columns WHERE tbl = " + Engine.SqlLit(n[0].Text));
                            break;
                        case "VIEW": e.Exec("DROP VIEW " + (ifExists ? "IF EXISTS " : "") + Translator.Q(n[0].Text)); break;
                        case "PROCEDURE": case "PROC": e.Exec("DELETE FROM __procs WHERE name = " + Engine.SqlLit(n[0].Text)); break;
                        case "INDEX":
                        {
                            string name;
                            var on = n.FindIndex(x => x.Is("ON"));
                            if (on > 0) name = n[on + 1].Text + "." + n[0].Text;
                            else if (n.Count >= 3 && n[1].Kind == TokKind.Dot) name = n[0].Text + "." + n[2].Text;
                            else name = n[0].Text;
                            e.Exec("DROP INDEX IF EXISTS " + Translator.Q(name));
                            break;
                        }
                        default: break; // triggers, functions, types, statistics: none are kept
                    }
                }
                e.ReloadMetadata();
                return;
            }
            if (kw == "TRIGGER" || kw == "FUNCTION" || kw == "TYPE" || kw == "STATISTICS" || kw == "DATABASE" || kw == "LOGIN" || kw == "USER" || kw == "ROLE")
                return; // not kept by this server
            throw new SqlServerException(50000, 16, "Unsupported statement: " + string.Join(" ", src.Take(4)));
        }

        static bool IsStringType(SqlType st) => st != null && (st.IsString || st.Kind == SqlKind.Guid);

        /// <summary>CREATE TABLE: IDENTITY primary keys become INTEGER PRIMARY KEY AUTOINCREMENT, their T-SQL type kept in __tds_columns.</summary>
        public static string CreateTable(Engine e, List<Token> t, string nameOverride, bool temp)
        {
            var ti = 2;
            var name = nameOverride ?? t[ti].Text;
            temp |= name.StartsWith("#");
            var open = t.FindIndex(ti, x => x.Kind == TokKind.LParen);
            var close = Match(t, open);
            var defs = Parser.SplitTop(t.GetRange(open + 1, close - open - 1), TokKind.Comma).Where(d => d.Count > 0).ToList();
            List<string> pk = null;
            foreach (var d in defs)
            {
                var k = d[0].Is("CONSTRAINT") ? 2 : 0;
                if (k < d.Count && d[k].Is("PRIMARY")) { var o = d.FindIndex(k, x => x.Kind == TokKind.LParen); pk = ColumnList(d, o); }
            }
            var outDefs = new List<string>();
            var after = new List<string>();
            var rowversion = new List<string>();
            foreach (var d in defs)
            {
                var k = d[0].Is("CONSTRAINT") ? 2 : 0;
                var first = d[k];
                if (first.Is("PRIMARY") || first.Is("UNIQUE"))
                {
                    var o = d.FindIndex(k, x => x.Kind == TokKind.LParen);
                    var cols = ColumnList(d, o);
                    if (first.Is("PRIMARY") && pk != null && pk.Count == 1 && outDefs.Any(x => x.Contains("AUTOINCREMENT"))) continue;
                    outDefs.Add((first.Is("PRIMARY") ? "PRIMARY KEY (" : "UNIQUE (") + Cols(cols) + ")");
                    continue;
                }
                if (first.Is("FOREIGN"))
                {
                    var o = d.FindIndex(k, x => x.Kind == TokKind.LParen);
                    var cols = ColumnList(d, o);
                    var r = d.FindIndex(x => x.Is("REFERENCES"));
                    var refTable = d[r + 1].Text;
                    var ro = d.FindIndex(r, x => x.Kind == TokKind.LParen);
                    var refCols = ro > 0 ? ColumnList(d, ro) : null;
                    outDefs.Add("FOREIGN KEY (" + Cols(cols) + ") REFERENCES " + Translator.Q(refTable) + (refCols != null ? " (" + Cols(refCols) + ")" : "") + OnActions(d, r));
                    continue;
                }
                if (first.Is("CHECK")) { outDefs.Add("CHECK " + e.Tr.Expression(d.Skip(k + 1).ToList())); continue; }
                if (first.Is("INDEX"))
                {
                    var o = d.FindIndex(k, x => x.Kind == TokKind.LParen);
                    after.Add("CREATE " + (d.Any(x => x.Is("UNIQUE")) ? "UNIQUE " : "") + "INDEX " + Translator.Q(name + "." + d[k + 1].Text) + " ON " + Translator.Q(name) + " (" + Cols(ColumnList(d, o)) + ")");
                    continue;
                }
                outDefs.Add(Column(e, name, d, pk, temp, rowversion, out _));
            }
            foreach (var rv in rowversion)
                after.Add("CREATE TRIGGER " + Translator.Q(name + ".__rowversion_" + rv) + " AFTER UPDATE ON " + Translator.Q(name) + " BEGIN UPDATE " + Translator.Q(name)
                    + " SET " + Translator.Q(rv) + " = randomblob(8) WHERE rowid = NEW.rowid; END");
            var sql = "CREATE " + (temp ? "TEMP " : "") + "TABLE " + Translator.Q(name) + " (" + string.Join(", ", outDefs) + ")";
            foreach (var a in after) sql += "; " + a;
            return sql;
        }

        static string OnActions(List<Token> d, int from)
        {
            var s = "";
            for (var i = from; i < d.Count - 2; i++)
                if (d[i].Is("ON") && (d[i + 1].Is("DELETE") || d[i + 1].Is("UPDATE")))
                {
                    var act = d[i + 2].Is("NO") ? "NO ACTION" : d[i + 2].Is("SET") ? "SET " + d[i + 3].Text.ToUpperInvariant() : d[i + 2].Text.ToUpperInvariant();
                    s += " ON " + d[i + 1].Text.ToUpperInvariant() + " " + act;
                }
            return s;
        }

        /// <summary>One column definition.</summary>
        static string Column(Engine e, string table, List<Token> d, List<string> pk, bool temp, List<string> rowversion, out bool notNullWithoutDefault)
        {
            var name = d[0].Text;
            var i = 1;
            var parts = new List<string> { Translator.Q(name) };
            SqlType st = null;
            string typeText = null;
            if (i < d.Count && d[i].Is("AS"))
            {
                // computed column
                var o = i + 1;
                var c = d[o].Kind == TokKind.LParen ? Match(d, o) : o;
                parts.Add("AS (" + e.Tr.Expression(d.GetRange(o, c - o + 1)) + ")");
                notNullWithoutDefault = false;
                return string.Join(" ", parts);
            }
            if (i < d.Count && d[i].IsIdent)
            {
                typeText = d[i].Text; i++;
                if (i < d.Count && d[i].Kind == TokKind.LParen) { var c = Match(d, i); typeText += "(" + string.Join("", d.GetRange(i + 1, c - i - 1).Select(x => x.Text)) + ")"; i = c + 1; }
                st = SqlType.Parse(typeText);
            }
            bool identity = false, notNull = false, inlinePk = false, hasDefault = false;
            var cons = new List<string>();
            while (i < d.Count)
            {
                var x = d[i];
                if (x.Is("IDENTITY")) { identity = true; i++; if (i < d.Count && d[i].Kind == TokKind.LParen) i = Match(d, i) + 1; continue; }
                if (x.Is("NOT") && i + 1 < d.Count && d[i + 1].Is("NULL")) { notNull = true; i += 2; continue; }
                if (x.Is("NOT") && i + 2 < d.Count && d[i + 1].Is("FOR")) { i += 3; continue; }
                if (x.Is("NULL")) { i++; continue; }
                if (x.Is("CONSTRAINT")) { i += 2; continue; }
                if (x.Is("DEFAULT"))
                {
                    i++;
                    int end;
                    if (d[i].Kind == TokKind.LParen) end = Match(d, i);
                    else if (d[i].IsOp("-") || d[i].IsOp("+")) end = i + 1;
                    else end = i;
                    var expr = d.GetRange(i, end - i + 1);
                    cons.Add("DEFAULT (" + e.Tr.Expression(expr) + ")");
                    hasDefault = true;
                    i = end + 1; continue;
                }
                if (x.Is("PRIMARY")) { inlinePk = true; i += 2; while (i < d.Count && (d[i].Is("CLUSTERED") || d[i].Is("NONCLUSTERED") || d[i].Is("ASC") || d[i].Is("DESC"))) i++; continue; }
                if (x.Is("UNIQUE")) { cons.Add("UNIQUE"); i++; while (i < d.Count && (d[i].Is("CLUSTERED") || d[i].Is("NONCLUSTERED"))) i++; continue; }
                if (x.Is("REFERENCES"))
                {
                    var refTable = d[i + 1].Text; var s = "REFERENCES " + Translator.Q(refTable);
                    var j = i + 2;
                    if (j < d.Count && d[j].Kind == TokKind.LParen) { s += " (" + Cols(ColumnList(d, j)) + ")"; j = Match(d, j) + 1; }
                    s += OnActions(d, j);
                    cons.Add(s);
                    i = j;
                    while (i < d.Count && (d[i].Is("ON") || d[i].Is("DELETE") || d[i].Is("UPDATE") || d[i].Is("CASCADE") || d[i].Is("NO") || d[i].Is("ACTION") || d[i].Is("SET") || d[i].Is("NULL") && d[i - 1].Is("SET") || d[i].Is("DEFAULT") && d[i - 1].Is("SET"))) i++;
                    continue;
                }
                if (x.Is("CHECK")) { var c = Match(d, i + 1); cons.Add("CHECK " + e.Tr.Expression(d.GetRange(i + 1, c - i))); i = c + 1; continue; }
                if (x.Is("COLLATE")) { i += 2; continue; }
                if (x.Is("WITH") && i + 1 < d.Count && d[i + 1].Kind == TokKind.LParen) { i = Match(d, i + 1) + 1; continue; }
                i++; // ROWGUIDCOL, SPARSE, PERSISTED, FILESTREAM, ON [PRIMARY], CLUSTERED ...
            }
            notNullWithoutDefault = notNull && !hasDefault;
            var soleKey = inlinePk || (pk != null && pk.Count == 1 && pk[0].Equals(name, StringComparison.OrdinalIgnoreCase));
            if (identity && soleKey)
            {
                if (!temp) e.Exec("INSERT OR REPLACE INTO __tds_columns(tbl, col, type) VALUES (" + Engine.SqlLit(table) + ", " + Engine.SqlLit(name) + ", " + Engine.SqlLit((typeText ?? "int") + " IDENTITY") + ")");
                return Translator.Q(name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL";
            }
            if (st != null && st.Kind == SqlKind.Binary && st.ReadOnly)
            {
                rowversion.Add(name);
                cons.Add("DEFAULT (randomblob(8))");
            }
            parts.Add(typeText == null ? "" : System.Text.RegularExpressions.Regex.Replace(typeText, @"\(\s*max\s*\)", "(-1)", System.Text.RegularExpressions.RegexOptions.IgnoreCase));
            if (IsStringType(st)) parts.Add("COLLATE NOCASE");
            if (notNull) parts.Add("NOT NULL");
            if (inlinePk) parts.Add("PRIMARY KEY");
            parts.AddRange(cons);
            return string.Join(" ", parts.Where(p => p != ""));
        }

        static string CreateIndex(Engine e, List<Token> t)
        {
            var unique = t.Take(4).Any(x => x.Is("UNIQUE"));
            var ix = t.FindIndex(x => x.Is("INDEX"));
            var name = t[ix + 1].Text;
            var on = t.FindIndex(x => x.Is("ON"));
            var table = t[on + 1].Text;
            var open = on + 2;
            var close = Match(t, open);
            var cols = Parser.SplitTop(t.GetRange(open + 1, close - open - 1), TokKind.Comma)
                .Where(p => p.Count > 0).Select(p => Translator.Q(p[0].Text) + (p.Count > 1 && p[1].Is("DESC") ? " DESC" : "")).ToList();
            var sql = "CREATE " + (unique ? "UNIQUE " : "") + "INDEX " + Translator.Q(table + "." + name) + " ON " + Translator.Q(table) + " (" + string.Join(", ", cols) + ")";
            var where = t.FindIndex(close, x => x.Is("WHERE"));
            if (where > 0)
            {
                var end = where + 1; var d = 0;
                for (; end < t.Count; end++) { if (t[end].Kind == TokKind.LParen) d++; else if (t[end].Kind == TokKind.RParen) d--; if (d == 0 && (t[end].Is("WITH") || t[end].Is("ON"))) break; }
                sql += " WHERE " + e.Tr.Expression(t.GetRange(where + 1, end - where - 1));
            }
            return sql;
        }

        static void AlterTable(Engine e, List<Token> t)
        {
            var table = t[2].Text;
            var i = 3;
            if (t[i].Is("WITH") && (t[i + 1].Is("CHECK") || t[i + 1].Is("NOCHECK"))) i += 2;
            var verb = t[i].Upper;
            if (verb == "REBUILD")
            {
                // WITH (IGNORE_DUP_KEY = ON): inserts of a duplicate key are skipped, not refused
                var k = t.FindIndex(i, x => x.Is("IGNORE_DUP_KEY"));
                if (k > 0 && k + 2 < t.Count && t[k + 2].Is("ON")) Rebuild(e, table, null, null, true);
                return;
            }
            if (verb == "CHECK" || verb == "NOCHECK" || verb == "SET" || verb == "ENABLE" || verb == "DISABLE" || verb == "SWITCH") return;
            if (verb == "ADD")
            {
                foreach (var d in Parser.SplitTop(t.Skip(i + 1).ToList(), TokKind.Comma))
                {
                    if (d.Count == 0) continue;
                    var k = d[0].Is("CONSTRAINT") ? 2 : 0;
                    var first = d[k];
                    if (first.Is("PRIMARY") || first.Is("UNIQUE"))
                    {
                        var o = d.FindIndex(k, x => x.Kind == TokKind.LParen);
                        var cname = k == 2 ? d[1].Text : "UQ_" + Guid.NewGuid().ToString("N");
                        e.Exec("CREATE UNIQUE INDEX " + Translator.Q(table + "." + cname) + " ON " + Translator.Q(table) + " (" + Cols(ColumnList(d, o)) + ")");
                        continue;
                    }
                    if (first.Is("FOREIGN") || first.Is("CHECK") || first.Is("DEFAULT")) continue; // SQLite cannot add these to an existing table
                    var rv = new List<string>();
                    var col = Column(e, table, d, null, false, rv, out var nnNoDefault);
                    if (rv.Count > 0) col = col.Replace(" DEFAULT (randomblob(8))", "");
                    if (nnNoDefault) col = col.Replace(" NOT NULL", "");
                    e.Exec("ALTER TABLE " + Translator.Q(table) + " ADD COLUMN " + col);
                    if (d.Any(x => x.Is("IDENTITY")))
                    {
                        // an added IDENTITY column numbers the rows: the table is built anew with it as SQLite's key
                        e.Exec("INSERT OR REPLACE INTO __tds_columns(tbl, col, type) VALUES (" + Engine.SqlLit(table) + ", " + Engine.SqlLit(d[0].Text) + ", " + Engine.SqlLit(d[1].Text + " IDENTITY") + ")");
                        Rebuild(e, table, null, d[0].Text);
                    }
                }
                return;
            }
            if (verb == "ALTER" && t[i + 1].Is("COLUMN"))
            {
                var col = t[i + 2].Text;
                var typeText = t[i + 3].Text;
                if (i + 4 < t.Count && t[i + 4].Kind == TokKind.LParen) { var c = Match(t, i + 4); typeText += "(" + string.Join("", t.GetRange(i + 5, c - i - 5).Select(x => x.Text)) + ")"; }
                e.Exec("INSERT OR REPLACE INTO __tds_columns(tbl, col, type) VALUES (" + Engine.SqlLit(table) + ", " + Engine.SqlLit(col) + ", " + Engine.SqlLit(typeText) + ")");
                return;
            }
            if (verb == "DROP")
            {
                var j = i + 1;
                var isColumn = t[j].Is("COLUMN");
                var isConstraint = t[j].Is("CONSTRAINT");
                if (isColumn || isConstraint) j++;
                if (t[j].Is("IF") && t[j + 1].Is("EXISTS")) j += 2;
                foreach (var p in Parser.SplitTop(t.Skip(j).ToList(), TokKind.Comma))
                {
                    if (p.Count == 0) continue;
                    if (isConstraint || !isColumn && p[0].Text.StartsWith("PK_", StringComparison.OrdinalIgnoreCase))
                        e.Exec("DROP INDEX IF EXISTS " + Translator.Q(table + "." + p[0].Text));
                    else
                    {
                        try { e.Exec("ALTER TABLE " + Translator.Q(table) + " DROP COLUMN " + Translator.Q(p[0].Text)); }
                        catch (SqlServerException) { Rebuild(e, table, p[0].Text, null); } // SQLite cannot drop a key column
                        e.Exec("DELETE FROM __tds_columns WHERE tbl = " + Engine.SqlLit(table) + " AND col = " + Engine.SqlLit(p[0].Text));
                    }
                }
                return;
            }
            throw new SqlServerException(50000, 16, "Unsupported ALTER TABLE form: " + verb);
        }

        /// <summary>Builds a table anew without dropCol, or with identityCol as its numbering key; data, keys, indexes and triggers are kept.</summary>
        static void Rebuild(Engine e, string table, string dropCol, string identityCol, bool ignoreDupKey = false)
        {
            bool Is(object n, string c) => c != null && string.Equals((string)n, c, StringComparison.OrdinalIgnoreCase);
            var lit = Engine.SqlLit(table);
            var createSql = (string)e.Query("SELECT sql FROM sqlite_master WHERE type = 'table' AND name = " + lit)[0][0];
            var cols = e.Query("SELECT name, type, \"notnull\", dflt_value, pk FROM pragma_table_info(" + lit + ")");
            var keep = cols.Where(c => !Is(c[0], dropCol)).ToList();
            var pk = cols.Where(c => Convert.ToInt64(c[4]) > 0).OrderBy(c => Convert.ToInt64(c[4])).Select(c => (string)c[0]).ToList();
            if (pk.Any(c => Is(c, dropCol)) || identityCol != null) pk.Clear();
            var defs = new List<string>();
            foreach (var c in keep)
            {
                var name = (string)c[0];
                var autoKey = Is(name, identityCol) || pk.Count == 1 && Is(name, pk[0]) && createSql.IndexOf("AUTOINCREMENT", StringComparison.OrdinalIgnoreCase) >= 0;
                if (autoKey) { defs.Add(Translator.Q(name) + " INTEGER PRIMARY KEY AUTOINCREMENT NOT NULL"); if (identityCol == null) pk.Clear(); continue; }
                var type = (string)c[1] ?? "";
                defs.Add(Translator.Q(name) + (type == "" ? "" : " " + type) + (IsStringType(SqlType.Parse(type)) ? " COLLATE NOCASE" : "")
                    + (Convert.ToInt64(c[2]) == 1 ? " NOT NULL" : "") + (c[3] != null ? " DEFAULT (" + c[3] + ")" : ""));
            }
            if (pk.Count > 0) defs.Add("PRIMARY KEY (" + Cols(pk) + ")");
            foreach (var g in e.Query("SELECT id, \"table\", \"from\", \"to\", on_update, on_delete FROM pragma_foreign_key_list(" + lit + ") ORDER BY id, seq").GroupBy(r => Convert.ToInt64(r[0])))
            {
                if (g.Any(r => Is(r[2], dropCol))) continue;
                var to = g.Select(r => r[3] as string).ToList();
                defs.Add("FOREIGN KEY (" + Cols(g.Select(r => (string)r[2])) + ") REFERENCES " + Translator.Q((string)g.First()[1])
                    + (to.All(x => x != null) ? " (" + Cols(to) + ")" : "") + " ON UPDATE " + g.First()[4] + " ON DELETE " + g.First()[5]);
            }
            var others = e.Query("SELECT sql FROM sqlite_master WHERE type IN ('index', 'trigger') AND tbl_name = " + lit + " AND sql IS NOT NULL").Select(r => (string)r[0])
                .Where(x => dropCol == null || x.IndexOf(Translator.Q(dropCol), StringComparison.OrdinalIgnoreCase) < 0).ToList();
            if (ignoreDupKey)
            {
                // unique indexes become UNIQUE ... ON CONFLICT IGNORE constraints
                foreach (var ix in e.Query("SELECT name FROM sqlite_master WHERE type = 'index' AND tbl_name = " + lit + " AND sql LIKE 'CREATE UNIQUE INDEX%'"))
                {
                    var ixCols = e.Query("SELECT name FROM pragma_index_info(" + Engine.SqlLit((string)ix[0]) + ") ORDER BY seqno").Select(r => (string)r[0]);
                    defs.Add("UNIQUE (" + Cols(ixCols) + ") ON CONFLICT IGNORE");
                }
                others = others.Where(x => !x.StartsWith("CREATE UNIQUE INDEX", StringComparison.OrdinalIgnoreCase)).ToList();
                if (pk.Count > 0) defs[defs.IndexOf("PRIMARY KEY (" + Cols(pk) + ")")] += " ON CONFLICT IGNORE";
            }
            var tmp = Translator.Q(table + ".__rebuild");
            var names = Cols(keep.Select(c => (string)c[0]));
            e.Exec("CREATE TABLE " + tmp + " (" + string.Join(", ", defs) + ")");
            e.Exec("INSERT INTO " + tmp + " (" + names + ") SELECT " + names + " FROM " + Translator.Q(table));
            e.Exec("DROP TABLE " + Translator.Q(table));
            e.Exec("ALTER TABLE " + tmp + " RENAME TO " + Translator.Q(table));
            foreach (var x in others) e.Exec(x);
        }
    }
}
