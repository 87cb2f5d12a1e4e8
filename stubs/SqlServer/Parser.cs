// Stands in for Microsoft SQL Server: splits a T-SQL batch into statements and control flow.
using System;
using System.Collections.Generic;
using System.Linq;

namespace QuasaRo.Stubs.SqlServer
{
    public abstract class Stmt { }
    public sealed class BlockStmt : Stmt { public List<Stmt> Body = new List<Stmt>(); }
    public sealed class IfStmt : Stmt { public List<Token> Cond; public Stmt Then, Else; }
    public sealed class WhileStmt : Stmt { public List<Token> Cond; public Stmt Body; }
    public sealed class DeclareVar { public string Name; public List<Token> Type; public List<Token> Init; }
    public sealed class DeclareStmt : Stmt { public List<DeclareVar> Vars = new List<DeclareVar>(); }
    public sealed class DeclareTableStmt : Stmt { public string Name; public List<Token> Columns; }
    public sealed class DeclareCursorStmt : Stmt { public string Name; public List<Token> Query; }
    public sealed class SetVarStmt : Stmt { public string Name; public string Op; public List<Token> Expr; }
    public sealed class SetOptionStmt : Stmt { public List<Token> Tokens; }
    public sealed class TranStmt : Stmt { public string Kind; public string Name; }
    public sealed class TryStmt : Stmt { public BlockStmt Try, Catch; }
    public sealed class ExecArg { public string Name; public List<Token> Value; public bool Output; }
    public sealed class ExecStmt : Stmt { public string ReturnVar; public string Proc; public List<Token> Dynamic; public List<ExecArg> Args = new List<ExecArg>(); }
    public sealed class SimpleStmt : Stmt { public string Kind; public List<Token> Args; }
    public sealed class CursorStmt : Stmt { public string Kind; public string Cursor; public List<string> Into = new List<string>(); }
    public sealed class SqlStmt : Stmt { public List<Token> Tokens; }

    public sealed class Parser
    {
        static readonly HashSet<string> Starters = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT","INSERT","UPDATE","DELETE","MERGE","DECLARE","SET","IF","ELSE","WHILE","BEGIN","END","EXEC","EXECUTE","PRINT","RETURN",
            "CREATE","ALTER","DROP","TRUNCATE","COMMIT","ROLLBACK","SAVE","OPEN","FETCH","CLOSE","DEALLOCATE","RAISERROR","THROW","WAITFOR",
            "USE","BREAK","CONTINUE","GRANT","DENY","REVOKE","GOTO","WITH","GO"
        };
        readonly List<Token> _t; int _i;

        public Parser(List<Token> tokens) { _t = tokens; }

        Token Peek(int k = 0) => _i + k < _t.Count ? _t[_i + k] : null;
        Token Next() => _t[_i++];
        bool PeekIs(string kw, int k = 0) => Peek(k)?.Is(kw) == true;

        public BlockStmt ParseBatch()
        {
            var b = new BlockStmt();
            while (_i < _t.Count)
            {
                var s = ParseStatement();
                if (s != null) b.Body.Add(s);
            }
            return b;
        }

        Stmt ParseStatement()
        {
            while (Peek()?.Kind == TokKind.Semicolon) _i++;
            var t = Peek();
            if (t == null) return null;
            if (t.Kind != TokKind.Word) return new SqlStmt { Tokens = ReadStatement() };
            switch (t.Upper)
            {
                case "GO": _i++; if (Peek()?.Kind == TokKind.Number && !Peek().LineStart) _i++; return null;
                case "BEGIN":
                    if (PeekIs("TRAN", 1) || PeekIs("TRANSACTION", 1) || (PeekIs("DISTRIBUTED", 1)))
                    {
                        _i += PeekIs("DISTRIBUTED", 1) ? 3 : 2;
                        return new TranStmt { Kind = "BEGIN", Name = OptionalName() };
                    }
                    if (PeekIs("TRY", 1))
                    {
                        _i += 2;
                        var tr = new TryStmt { Try = ParseBlockUntil("TRY") };
                        if (PeekIs("BEGIN") && PeekIs("CATCH", 1)) { _i += 2; tr.Catch = ParseBlockUntil("CATCH"); }
                        return tr;
                    }
                    _i++;
                    return ParseBlockUntil(null);
                case "IF":
                {
                    _i++;
                    var s = new IfStmt { Cond = ReadCondition() };
                    s.Then = ParseStatement();
                    while (Peek()?.Kind == TokKind.Semicolon) _i++;
                    if (PeekIs("ELSE")) { _i++; s.Else = ParseStatement(); }
                    return s;
                }
                case "WHILE":
                {
                    _i++;
                    var s = new WhileStmt { Cond = ReadCondition() };
                    s.Body = ParseStatement();
                    return s;
                }
                case "DECLARE": return ParseDeclare();
                case "SET":
                    if (Peek(1)?.Kind == TokKind.Variable)
                    {
                        _i++;
                        var name = Next().Text;
                        var op = Next().Text;
                        return new SetVarStmt { Name = name, Op = op, Expr = ReadUntilStarter() };
                    }
                    _i++;
                    return new SetOptionStmt { Tokens = ReadUntilStarter() };
                case "COMMIT": case "ROLLBACK":
                    _i++;
                    if (PeekIs("TRAN") || PeekIs("TRANSACTION") || PeekIs("WORK")) _i++;
                    return new TranStmt { Kind = t.Upper, Name = OptionalName() };
                case "SAVE":
                    _i += 2;
                    return new TranStmt { Kind = "SAVE", Name = OptionalName() };
                case "EXEC": case "EXECUTE": return ParseExec();
                case "OPEN": case "CLOSE": case "DEALLOCATE":
                    _i++; if (PeekIs("GLOBAL")) _i++;
                    return new CursorStmt { Kind = t.Upper, Cursor = Next().Text };
                case "FETCH":
                {
                    _i++;
                    var c = new CursorStmt { Kind = "FETCH" };
                    if (PeekIs("NEXT") || PeekIs("FIRST") || PeekIs("PRIOR") || PeekIs("LAST")) _i++;
                    if (PeekIs("FROM")) _i++;
                    c.Cursor = Next().Text;
                    if (PeekIs("INTO"))
                    {
                        _i++;
                        while (Peek()?.Kind == TokKind.Variable) { c.Into.Add(Next().Text); if (Peek()?.Kind == TokKind.Comma) _i++; else break; }
                    }
                    return c;
                }
                case "PRINT": case "RETURN": case "RAISERROR": case "THROW": case "WAITFOR": case "USE": case "BREAK": case "CONTINUE": case "GOTO":
                    _i++;
                    return new SimpleStmt { Kind = t.Upper, Args = t.Upper == "BREAK" || t.Upper == "CONTINUE" ? new List<Token>() : ReadUntilStarter() };
                case "END": case "ELSE":
                    // stray END/ELSE: skip
                    _i++; return null;
                default:
                    return new SqlStmt { Tokens = ReadStatement() };
            }
        }

        string OptionalName()
        {
            var p = Peek();
            if (p != null && (p.Kind == TokKind.Quoted || p.Kind == TokKind.Variable || (p.Kind == TokKind.Word && !Starters.Contains(p.Text))) && !p.LineStart)
            { _i++; return p.Text; }
            return null;
        }

        BlockStmt ParseBlockUntil(string suffix)
        {
            var b = new BlockStmt();
            while (_i < _t.Count)
            {
                while (Peek()?.Kind == TokKind.Semicolon) _i++;
                if (PeekIs("END"))
                {
                    _i++;
                    if (suffix != null && PeekIs(suffix)) _i++;
                    break;
                }
                var s = ParseStatement();
                if (s != null) b.Body.Add(s);
            }
            return b;
        }

        Stmt ParseDeclare()
        {
            _i++;
            var first = Peek();
            if (first.Kind != TokKind.Variable || PeekIs("CURSOR", 1) || (PeekIs("CURSOR", 2) && PeekIs("INSENSITIVE", 1)))
            {
                var name = Next().Text;
                while (Peek() != null && !PeekIs("FOR")) _i++;
                _i++;
                return new DeclareCursorStmt { Name = name, Query = ReadStatement() };
            }
            if (PeekIs("TABLE", 1) || (PeekIs("AS", 1) && PeekIs("TABLE", 2)))
            {
                var name = Next().Text;
                if (PeekIs("AS")) _i++;
                _i++;
                return new DeclareTableStmt { Name = name, Columns = ReadParen() };
            }
            var d = new DeclareStmt();
            while (true)
            {
                var v = new DeclareVar { Name = Next().Text, Type = new List<Token>() };
                if (PeekIs("AS")) _i++;
                v.Type.Add(Next());
                if (Peek()?.Kind == TokKind.LParen) { v.Type.Add(new Token(TokKind.LParen, "(")); v.Type.AddRange(ReadParen()); v.Type.Add(new Token(TokKind.RParen, ")")); }
                if (Peek()?.IsOp("=") == true) { _i++; v.Init = ReadUntilStarter(stopAtComma: true); }
                d.Vars.Add(v);
                if (Peek()?.Kind == TokKind.Comma && Peek(1)?.Kind == TokKind.Variable) { _i++; continue; }
                break;
            }
            return d;
        }

        Stmt ParseExec()
        {
            _i++;
            var e = new ExecStmt();
            if (Peek()?.Kind == TokKind.LParen)
            {
                _i++;
                e.Dynamic = ReadParenBody();
                return e;
            }
            if (Peek()?.Kind == TokKind.Variable && Peek(1)?.IsOp("=") == true) { e.ReturnVar = Next().Text; _i++; }
            var name = new List<string>();
            while (true)
            {
                var p = Peek();
                if (p == null) break;
                if (p.Kind == TokKind.Dot) { _i++; continue; }
                if ((p.Kind == TokKind.Word || p.Kind == TokKind.Quoted) && (name.Count == 0 || _t[_i - 1].Kind == TokKind.Dot)) { name.Add(p.Text); _i++; continue; }
                if (p.Kind == TokKind.Variable && name.Count == 0) { name.Add(p.Text); _i++; continue; }
                break;
            }
            e.Proc = name.LastOrDefault();
            var rest = ReadUntilStarter();
            foreach (var part in SplitTop(rest, TokKind.Comma))
            {
                if (part.Count == 0) continue;
                var a = new ExecArg();
                var list = part;
                if (list.Count >= 2 && list[0].Kind == TokKind.Variable && list[1].IsOp("=")) { a.Name = list[0].Text; list = list.Skip(2).ToList(); }
                if (list.Count > 0 && (list[^1].Is("OUTPUT") || list[^1].Is("OUT"))) { a.Output = true; list = list.Take(list.Count - 1).ToList(); }
                a.Value = list;
                e.Args.Add(a);
            }
            return e;
        }

        public static List<List<Token>> SplitTop(List<Token> tokens, TokKind sep)
        {
            var res = new List<List<Token>>(); var cur = new List<Token>(); var depth = 0; var caseDepth = 0;
            foreach (var t in tokens)
            {
                if (t.Kind == TokKind.LParen) depth++;
                else if (t.Kind == TokKind.RParen) depth--;
                else if (t.Is("CASE")) caseDepth++;
                else if (t.Is("END") && caseDepth > 0) caseDepth--;
                if (t.Kind == sep && depth == 0 && caseDepth == 0) { res.Add(cur); cur = new List<Token>(); continue; }
                cur.Add(t);
            }
            res.Add(cur);
            return res;
        }

        List<Token> ReadParen()
        {
            // at '(' ; returns inner tokens, consumes ')'
            _i++;
            return ReadParenBody();
        }

        List<Token> ReadParenBody()
        {
            var res = new List<Token>(); var depth = 1;
            while (_i < _t.Count)
            {
                var t = Next();
                if (t.Kind == TokKind.LParen) depth++;
                else if (t.Kind == TokKind.RParen && --depth == 0) break;
                res.Add(t);
            }
            return res;
        }

        List<Token> ReadCondition() => ReadUntilStarter();

        List<Token> ReadUntilStarter(bool stopAtComma = false)
        {
            var res = new List<Token>(); var depth = 0; var caseDepth = 0;
            while (_i < _t.Count)
            {
                var t = Peek();
                if (depth == 0 && caseDepth == 0)
                {
                    if (t.Kind == TokKind.Semicolon) break;
                    if (stopAtComma && t.Kind == TokKind.Comma) break;
                    if (t.Kind == TokKind.Word && Starters.Contains(t.Text) && !(t.Is("SET") && res.Count == 0) && !(t.Is("GO") && !t.LineStart)) break;
                }
                if (t.Kind == TokKind.LParen) depth++;
                else if (t.Kind == TokKind.RParen) depth--;
                else if (t.Is("CASE")) caseDepth++;
                else if (t.Is("END") && caseDepth > 0) caseDepth--;
                res.Add(t); _i++;
            }
            return res;
        }

        /// <summary>Reads one DML/DDL statement, stopping where the next statement starts.</summary>
        List<Token> ReadStatement()
        {
            var res = new List<Token>();
            var first = Peek();
            var kind = first.Upper ?? "";
            if ((kind == "CREATE" || kind == "ALTER") && _t.Skip(_i + 1).Take(3).Any(x => x.Is("PROCEDURE") || x.Is("PROC") || x.Is("FUNCTION") || x.Is("TRIGGER") || x.Is("VIEW")))
            {
                while (_i < _t.Count) res.Add(Next());
                return res;
            }
            int depth = 0, caseDepth = 0;
            bool sawSelect = kind == "SELECT", sawValues = false, sawSet = false, cteDone = kind != "WITH";
            res.Add(Next());
            while (_i < _t.Count)
            {
                var t = Peek();
                var prev = res[^1];
                if (depth == 0 && caseDepth == 0)
                {
                    if (t.Kind == TokKind.Semicolon) break;
                    if (t.Kind == TokKind.Word && Starters.Contains(t.Text))
                    {
                        var u = t.Upper;
                        var cont = false;
                        if (prev.Is("UNION") || prev.Is("ALL") || prev.Is("EXCEPT") || prev.Is("INTERSECT") || prev.Is("THEN") || prev.Is("ON") || prev.Is("FOR") || prev.Is("AS") && kind != "SELECT") cont = true;
                        else if (u == "WITH") cont = true;
                        else if (u == "SET" && (prev.Is("DELETE") || prev.Is("UPDATE"))) cont = true;
                        else if (u == "IF" && (prev.Is("TABLE") || prev.Is("INDEX") || prev.Is("VIEW") || prev.Is("PROCEDURE") || prev.Is("SCHEMA") || prev.Is("EXISTS"))) cont = true;
                        else if (u == "FETCH" && (prev.Is("ROWS") || prev.Is("ROW"))) cont = true;
                        else if (u == "SELECT" && (kind == "INSERT" || (kind == "WITH" && !sawSelect)) && !sawSelect && !sawValues) cont = true;
                        else if (u == "SELECT" && kind == "WITH" && !sawSelect) cont = true;
                        else if ((u == "UPDATE" || u == "DELETE" || u == "INSERT" || u == "MERGE") && kind == "WITH" && !sawSelect && !cteDone) { cont = true; cteDone = true; }
                        else if (u == "SET" && (kind == "UPDATE" || kind == "WITH") && !sawSet) cont = true;
                        else if (u == "DELETE" && kind == "MERGE") cont = true;
                        else if (u == "INSERT" && kind == "MERGE") cont = true;
                        else if (u == "UPDATE" && kind == "MERGE") cont = true;
                        else if (u == "GO" && !t.LineStart) cont = true;
                        else if ((u == "ALTER" || u == "DROP") && kind == "ALTER" && res[1].Is("TABLE") && !res.Skip(1).Any(x => x.Is("ALTER") || x.Is("DROP"))) cont = true;
                        if (!cont) break;
                        if (u == "SELECT") sawSelect = true;
                        if (u == "SET") sawSet = true;
                        if (u == "UPDATE" || u == "DELETE" || u == "INSERT") { kind = kind == "WITH" ? u : kind; }
                    }
                    if (t.Is("VALUES")) sawValues = true;
                }
                if (t.Kind == TokKind.LParen) depth++;
                else if (t.Kind == TokKind.RParen) depth--;
                else if (t.Is("CASE")) caseDepth++;
                else if (t.Is("END") && caseDepth > 0) caseDepth--;
                res.Add(t); _i++;
            }
            return res;
        }
    }
}
