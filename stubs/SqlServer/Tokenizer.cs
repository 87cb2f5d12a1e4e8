// Stands in for Microsoft SQL Server: splits T-SQL text into tokens.
using System;
using System.Collections.Generic;
using System.Text;

namespace QuasaRo.Stubs.SqlServer
{
    public enum TokKind { Word, Quoted, String, Number, Variable, SysVariable, Op, LParen, RParen, Comma, Semicolon, Dot, Binary }

    public sealed class Token
    {
        public TokKind Kind;
        public string Text;       // identifier name without brackets, string contents without quotes
        public bool LineStart;    // first token on its line
        public bool Unicode;      // N'...'
        public Token(TokKind k, string t) { Kind = k; Text = t; }
        public string Upper => Kind == TokKind.Word ? Text.ToUpperInvariant() : null;
        public bool Is(string kw) => Kind == TokKind.Word && string.Equals(Text, kw, StringComparison.OrdinalIgnoreCase);
        public bool IsOp(string op) => Kind == TokKind.Op && Text == op;
        public bool IsIdent => Kind == TokKind.Word || Kind == TokKind.Quoted;
        public override string ToString() => Kind switch
        {
            TokKind.String => (Unicode ? "N'" : "'") + Text.Replace("'", "''") + "'",
            TokKind.Quoted => "[" + Text + "]",
            _ => Text
        };
        public Token Clone() => (Token)MemberwiseClone();
    }

    public static class Tokenizer
    {
        public static List<Token> Tokenize(string s)
        {
            var list = new List<Token>();
            var i = 0; var lineStart = true;
            while (i < s.Length)
            {
                var c = s[i];
                if (c == '\n') { lineStart = true; i++; continue; }
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < s.Length && s[i + 1] == '-') { while (i < s.Length && s[i] != '\n') i++; continue; }
                if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
                {
                    var depth = 0;
                    while (i < s.Length)
                    {
                        if (s[i] == '/' && i + 1 < s.Length && s[i + 1] == '*') { depth++; i += 2; }
                        else if (s[i] == '*' && i + 1 < s.Length && s[i + 1] == '/') { depth--; i += 2; if (depth == 0) break; }
                        else i++;
                    }
                    continue;
                }
                Token t;
                if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
                {
                    i++; t = new Token(TokKind.String, ReadQuoted(s, ref i, '\'', '\'')) { Unicode = true };
                }
                else if (c == '\'') t = new Token(TokKind.String, ReadQuoted(s, ref i, '\'', '\''));
                else if (c == '[') t = new Token(TokKind.Quoted, ReadQuoted(s, ref i, '[', ']'));
                else if (c == '"') t = new Token(TokKind.Quoted, ReadQuoted(s, ref i, '"', '"'));
                else if (c == '0' && i + 1 < s.Length && (s[i + 1] == 'x' || s[i + 1] == 'X'))
                {
                    var st = i; i += 2; while (i < s.Length && Uri.IsHexDigit(s[i])) i++;
                    t = new Token(TokKind.Binary, s.Substring(st + 2, i - st - 2));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < s.Length && char.IsDigit(s[i + 1])))
                {
                    var st = i;
                    while (i < s.Length && (char.IsDigit(s[i]) || s[i] == '.')) i++;
                    if (i < s.Length && (s[i] == 'e' || s[i] == 'E') && i + 1 < s.Length && (char.IsDigit(s[i + 1]) || s[i + 1] == '-' || s[i + 1] == '+'))
                    { i += 2; while (i < s.Length && char.IsDigit(s[i])) i++; }
                    t = new Token(TokKind.Number, s.Substring(st, i - st));
                }
                else if (c == '@')
                {
                    var st = i; i++;
                    var sys = i < s.Length && s[i] == '@'; if (sys) i++;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                    t = new Token(sys ? TokKind.SysVariable : TokKind.Variable, s.Substring(st, i - st));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#')
                {
                    var st = i;
                    while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '#' || s[i] == '$' || s[i] == '@')) i++;
                    var w = s.Substring(st, i - st);
                    t = new Token(w.StartsWith("#") ? TokKind.Quoted : TokKind.Word, w);
                }
                else
                {
                    i++;
                    switch (c)
                    {
                        case '(': t = new Token(TokKind.LParen, "("); break;
                        case ')': t = new Token(TokKind.RParen, ")"); break;
                        case ',': t = new Token(TokKind.Comma, ","); break;
                        case ';': t = new Token(TokKind.Semicolon, ";"); break;
                        case '.': t = new Token(TokKind.Dot, "."); break;
                        default:
                        {
                            var op = c.ToString();
                            if (i < s.Length)
                            {
                                var two = op + s[i];
                                if (two == "<>" || two == "!=" || two == ">=" || two == "<=" || two == "!<" || two == "!>" || two == "||"
                                    || (s[i] == '=' && "+-*/%&|^".IndexOf(c) >= 0)) { op = two; i++; }
                            }
                            t = new Token(TokKind.Op, op);
                            break;
                        }
                    }
                }
                t.LineStart = lineStart; lineStart = false;
                list.Add(t);
            }
            return list;
        }

        static string ReadQuoted(string s, ref int i, char open, char close)
        {
            var sb = new StringBuilder();
            i++;
            while (i < s.Length)
            {
                if (s[i] == close)
                {
                    if (i + 1 < s.Length && s[i + 1] == close) { sb.Append(close); i += 2; continue; }
                    i++; return sb.ToString();
                }
                sb.Append(s[i++]);
            }
            return sb.ToString();
        }
    }
}
