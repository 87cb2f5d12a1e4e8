// Stands in for the hosted search service's REST interface on 127.0.0.1 (header api-key; the api-version is not checked).
// It keeps in memory the indexes (PUT/GET/DELETE /indexes/{name}, GET /indexes) and the documents it is sent
// (POST .../docs/index: upload, merge, mergeOrUpload, delete) and answers docs/search (simple and full syntax terms,
// "+", "-", "+-", "*" prefixes, quoted phrases; OData $filter with eq ne gt ge lt le, and, or, not, any, all; select,
// orderby, top, skip, count, facets), docs/suggest (the schema's suggester source fields), stats and analyze from them.
// Usage: SearchService <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using QuasaRo.Stubs.SearchService;

var indexes = new Dictionary<string, SearchIndex>();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.Use(async (ctx, next) =>
{
    if (string.IsNullOrEmpty(ctx.Request.Headers["api-key"])) { ctx.Response.StatusCode = 403; return; }
    await next();
});

async Task<JsonObject> Body(HttpContext ctx) => JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()).AsObject();
IResult Error(int status, string message) => Results.Json(new JsonObject { ["error"] = new JsonObject { ["message"] = message } }, statusCode: status);

app.MapGet("/indexes", () =>
{
    lock (indexes) return Results.Json(new JsonObject { ["value"] = new JsonArray(indexes.Keys.Select(n => (JsonNode)new JsonObject { ["name"] = n }).ToArray()) });
});
app.MapPut("/indexes/{name}", async (string name, HttpContext ctx) =>
{
    var schema = await Body(ctx);
    lock (indexes)
    {
        var created = !indexes.ContainsKey(name);
        if (created) indexes[name] = new SearchIndex(schema);
        else indexes[name].Schema = schema;
        return Results.Json(schema, statusCode: created ? 201 : 200);
    }
});
app.MapGet("/indexes/{name}", (string name) =>
{
    lock (indexes) return indexes.TryGetValue(name, out var index) ? Results.Json(index.Schema) : Error(404, "No index with the name '" + name + "' was found");
});
app.MapDelete("/indexes/{name}", (string name) =>
{
    lock (indexes) return indexes.Remove(name) ? Results.StatusCode(204) : Error(404, "No index with the name '" + name + "' was found");
});
app.MapGet("/indexes/{name}/stats", (string name) =>
{
    lock (indexes)
    {
        if (!indexes.TryGetValue(name, out var index)) return Error(404, "No index with the name '" + name + "' was found");
        return Results.Json(new JsonObject
        {
            ["documentCount"] = index.Docs.Count,
            ["storageSize"] = index.Docs.Values.Sum(d => (long)Encoding.UTF8.GetByteCount(d.ToJsonString()))
        });
    }
});
app.MapPost("/indexes/{name}/docs/index", async (string name, HttpContext ctx) =>
{
    var body = await Body(ctx);
    lock (indexes)
    {
        if (!indexes.TryGetValue(name, out var index)) return Error(404, "No index with the name '" + name + "' was found");
        var results = new JsonArray();
        var allOk = true;
        foreach (var doc in body["value"].AsArray().Select(d => d.AsObject()))
        {
            var action = (string)doc["@search.action"] ?? "upload";
            var key = doc[index.KeyField]?.ToString();
            var fields = new JsonObject();
            foreach (var p in doc.Where(p => !p.Key.StartsWith("@")))
                fields[p.Key] = p.Value?.DeepClone();
            int status = 200;
            string error = null;
            if (key == null) { status = 400; error = "The key field '" + index.KeyField + "' is missing"; }
            else if (action == "delete") index.Docs.Remove(key);
            else if (action == "upload") index.Docs[key] = fields;
            else if (action == "merge" || action == "mergeOrUpload")
            {
                if (index.Docs.TryGetValue(key, out var existing))
                    foreach (var p in fields) existing[p.Key] = p.Value?.DeepClone();
                else if (action == "merge") { status = 404; error = "Document not found."; }
                else index.Docs[key] = fields;
            }
            else { status = 400; error = "Unknown @search.action '" + action + "'"; }
            allOk &= status == 200;
            results.Add(new JsonObject { ["key"] = key, ["status"] = status == 200, ["errorMessage"] = error, ["statusCode"] = status });
        }
        return Results.Json(new JsonObject { ["value"] = results }, statusCode: allOk ? 200 : 207);
    }
});
app.MapPost("/indexes/{name}/docs/search", async (string name, HttpContext ctx) =>
{
    var body = await Body(ctx);
    lock (indexes)
    {
        if (!indexes.TryGetValue(name, out var index)) return Error(404, "No index with the name '" + name + "' was found");
        List<(JsonObject Doc, double Score)> hits;
        try
        {
            var filter = Filter.Parse((string)body["filter"]);
            var query = new TextQuery((string)body["search"], (string)body["searchMode"] == "all");
            hits = index.Docs.Values.Where(d => filter(d))
                .Select(d => (Doc: d, Score: query.Score(index.SearchableText(d))))
                .Where(h => h.Score > 0).ToList();
        }
        catch (FormatException e) { return Error(400, e.Message); }
        var result = new JsonObject();
        if ((bool?)body["count"] == true) result["@odata.count"] = hits.Count;
        if (body["facets"] is JsonArray facets)
        {
            var facetResult = new JsonObject();
            foreach (var facet in facets.Select(f => (string)f))
            {
                var parts = facet.Split(',');
                var count = parts.Skip(1).Where(p => p.StartsWith("count:")).Select(p => int.Parse(p.Substring(6))).DefaultIfEmpty(10).First();
                facetResult[parts[0]] = new JsonArray(hits.SelectMany(h => Values(h.Doc[parts[0]])).Where(v => v != null)
                    .GroupBy(v => v.ToJsonString()).OrderByDescending(g => g.Count()).Take(count)
                    .Select(g => (JsonNode)new JsonObject { ["value"] = g.First().DeepClone(), ["count"] = g.Count() }).ToArray());
            }
            result["@search.facets"] = facetResult;
        }
        IEnumerable<(JsonObject Doc, double Score)> ordered = hits.OrderByDescending(h => h.Score);
        if (!string.IsNullOrWhiteSpace((string)body["orderby"]))
            ordered = OrderBy(hits, (string)body["orderby"]);
        var page = ordered.Skip((int?)body["skip"] ?? 0).Take((int?)body["top"] ?? 50);
        result["value"] = new JsonArray(page.Select(h =>
        {
            var doc = Select(h.Doc, (string)body["select"]);
            doc["@search.score"] = h.Score;
            return (JsonNode)doc;
        }).ToArray());
        return Results.Json(result);
    }
});
app.MapPost("/indexes/{name}/docs/suggest", async (string name, HttpContext ctx) =>
{
    var body = await Body(ctx);
    lock (indexes)
    {
        if (!indexes.TryGetValue(name, out var index)) return Error(404, "No index with the name '" + name + "' was found");
        var suggester = index.Schema["suggesters"]?.AsArray().FirstOrDefault(s => (string)s["name"] == (string)body["suggesterName"]);
        if (suggester == null) return Error(400, "The specified suggester name '" + body["suggesterName"] + "' does not exist in this index definition.");
        var search = ((string)body["search"] ?? "").Trim().ToLowerInvariant();
        if (search.Length == 0) return Error(400, "Search text is required");
        Func<JsonObject, bool> filter;
        try { filter = Filter.Parse((string)body["filter"]); }
        catch (FormatException e) { return Error(400, e.Message); }
        var sourceFields = suggester["sourceFields"].AsArray().Select(f => (string)f).ToList();
        var value = new JsonArray();
        foreach (var doc in index.Docs.Values.Where(d => filter(d)))
        {
            var text = sourceFields.SelectMany(f => Values(doc[f])).Select(v => v?.ToString())
                .FirstOrDefault(t => t != null && SearchIndex.Words(t).Any(w => w.StartsWith(search)));
            if (text == null) continue;
            var item = Select(doc, (string)body["select"] ?? index.KeyField);
            item["@search.text"] = text;
            value.Add(item);
            if (value.Count == ((int?)body["top"] ?? 5)) break;
        }
        return Results.Json(new JsonObject { ["value"] = value });
    }
});
app.MapPost("/indexes/{name}/analyze", async (string name, HttpContext ctx) =>
{
    var body = await Body(ctx);
    var tokens = new JsonArray();
    foreach (Match m in Regex.Matches((string)body["text"] ?? "", @"[\p{L}\p{N}]+"))
        tokens.Add(new JsonObject { ["token"] = m.Value.ToLowerInvariant(), ["startOffset"] = m.Index, ["endOffset"] = m.Index + m.Length, ["position"] = tokens.Count });
    return Results.Json(new JsonObject { ["tokens"] = tokens });
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();

static IEnumerable<JsonNode> Values(JsonNode node) => node is JsonArray a ? a : new[] { node };

static JsonObject Select(JsonObject doc, string select)
{
    if (string.IsNullOrWhiteSpace(select) || select.Trim() == "*") return doc.DeepClone().AsObject();
    var result = new JsonObject();
    foreach (var field in select.Split(',').Select(f => f.Trim()))
        result[field] = doc[field]?.DeepClone();
    return result;
}

static IEnumerable<(JsonObject Doc, double Score)> OrderBy(List<(JsonObject Doc, double Score)> hits, string orderBy)
{
    IOrderedEnumerable<(JsonObject Doc, double Score)> ordered = null;
    foreach (var clause in orderBy.Split(','))
    {
        var parts = clause.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var desc = parts.Length > 1 && parts[1] == "desc";
        Func<(JsonObject Doc, double Score), object> key = parts[0] == "search.score()" ? h => h.Score : h => Filter.Value(h.Doc[parts[0]]);
        var comparer = Comparer<object>.Create(Filter.Compare);
        ordered = ordered == null
            ? (desc ? hits.OrderByDescending(key, comparer) : hits.OrderBy(key, comparer))
            : (desc ? ordered.ThenByDescending(key, comparer) : ordered.ThenBy(key, comparer));
    }
    return ordered;
}

namespace QuasaRo.Stubs.SearchService
{
    /// <summary>An index: its schema as sent and its documents by key.</summary>
    class SearchIndex
    {
        public JsonObject Schema;
        public readonly Dictionary<string, JsonObject> Docs = new Dictionary<string, JsonObject>();

        public SearchIndex(JsonObject schema) { Schema = schema; }

        public string KeyField => (string)Schema["fields"]?.AsArray().FirstOrDefault(f => (bool?)f["key"] == true)?["name"] ?? "id";

        public static IEnumerable<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"[\p{L}\p{N}]+").Select(m => m.Value);

        /// <summary>The values of the searchable fields (also inside complex fields), lower case.</summary>
        public string SearchableText(JsonObject doc)
        {
            var text = new StringBuilder();
            void Add(JsonArray fields, JsonNode node)
            {
                foreach (var item in ValuesOf(node))
                {
                    if (item is not JsonObject obj) continue;
                    foreach (var field in fields.Select(f => f.AsObject()))
                    {
                        var name = (string)field["name"];
                        if (field["fields"] is JsonArray sub) Add(sub, obj[name]);
                        else if ((bool?)field["searchable"] == true)
                            foreach (var v in ValuesOf(obj[name]).Where(v => v != null)) text.Append(' ').Append(v.ToString().ToLowerInvariant());
                    }
                }
            }
            Add(Schema["fields"].AsArray(), doc);
            return text.ToString();
        }

        static IEnumerable<JsonNode> ValuesOf(JsonNode node) => node is JsonArray a ? a : new[] { node };
    }

    /// <summary>The search text: terms with "+" (required), "-" (not, or'ed when any term may match), "+-" (required
    /// not), a trailing "*" (prefix), quoted phrases; "*" or nothing matches all.</summary>
    class TextQuery
    {
        readonly List<(string Text, char Kind, bool Prefix)> _terms = new List<(string, char, bool)>();
        readonly bool _all;

        public TextQuery(string search, bool all)
        {
            _all = all;
            foreach (Match m in Regex.Matches(search ?? "", @"(\+-|\+|-)?(""[^""]*""|\S+)"))
            {
                var op = m.Groups[1].Value;
                var text = m.Groups[2].Value;
                if (text is "AND" or "OR" or "&&" or "||") continue;
                if (text == "NOT") continue;
                var prefix = text.EndsWith("*");
                text = Regex.Replace(text.Trim('"').TrimEnd('*'), @"\\(.)", "$1").Trim('(', ')', '|').ToLowerInvariant();
                if (text.Length == 0) continue;
                _terms.Add((text, op switch { "+" => '+', "+-" => '!', "-" => '-', _ => ' ' }, prefix));
            }
        }

        bool Matches((string Text, char Kind, bool Prefix) term, string text)
        {
            if (term.Text.Contains(' ')) return text.Contains(term.Text);
            return SearchIndex.Words(text).Any(w => term.Prefix ? w.StartsWith(term.Text) : w == term.Text);
        }

        /// <summary>0 when the document does not match, else 1 plus the number of matching terms.</summary>
        public double Score(string text)
        {
            if (_terms.Count == 0) return 1;
            var matched = _terms.Where(t => t.Kind is ' ' or '+').Count(t => Matches(t, text));
            if (_terms.Any(t => t.Kind == '+' && !Matches(t, text)) || _terms.Any(t => t.Kind == '!' && Matches(t, text))) return 0;
            var plain = _terms.Where(t => t.Kind == ' ').ToList();
            var nots = _terms.Where(t => t.Kind == '-').ToList();
            bool ok = _all
                ? plain.All(t => Matches(t, text)) && nots.All(t => !Matches(t, text))
                : (plain.Count == 0 && nots.Count == 0) || plain.Any(t => Matches(t, text)) || nots.Any(t => !Matches(t, text));
            return ok ? 1 + matched : 0;
        }
    }

    /// <summary>OData $filter: comparisons, and/or/not, parentheses, collection/any(v: ...), collection/all(v: ...).</summary>
    static class Filter
    {
        public static Func<JsonObject, bool> Parse(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return _ => true;
            var parser = new Parser(Tokenize(filter));
            var expr = parser.Or();
            if (!parser.AtEnd) throw new FormatException("Invalid expression: unexpected '" + parser.Peek + "' in $filter");
            return doc => expr(new Dictionary<string, JsonNode> { [""] = doc }) is true;
        }

        static List<string> Tokenize(string s)
        {
            var tokens = new List<string>();
            foreach (Match m in Regex.Matches(s, @"\s*('(?:[^']|'')*'|[(),:]|[^\s(),:']+)"))
                tokens.Add(m.Groups[1].Value);
            return tokens;
        }

        public static object Value(JsonNode node)
        {
            if (node is not JsonValue v) return node;
            if (v.TryGetValue<bool>(out var b)) return b;
            if (v.TryGetValue<double>(out var d)) return d;
            var s = v.ToString();
            return s;
        }

        static object Literal(string token)
        {
            if (token.StartsWith("'")) return token.Substring(1, token.Length - 2).Replace("''", "'");
            if (token == "true") return true;
            if (token == "false") return false;
            if (token == "null") return null;
            if (Regex.IsMatch(token, @"^\d{4}-\d{2}-\d{2}")) return DateTimeOffset.Parse(token, CultureInfo.InvariantCulture);
            if (double.TryParse(token, NumberStyles.Float, CultureInfo.InvariantCulture, out var d)) return d;
            return Missing;
        }

        static readonly object Missing = new object();

        public static int Compare(object a, object b)
        {
            if (a == null || b == null) return a == null ? (b == null ? 0 : -1) : 1;
            if (a is DateTimeOffset || b is DateTimeOffset)
            {
                DateTimeOffset Date(object o) => o is DateTimeOffset x ? x : DateTimeOffset.Parse(o.ToString(), CultureInfo.InvariantCulture);
                return Date(a).CompareTo(Date(b));
            }
            if (a is double x1 && b is double y1) return x1.CompareTo(y1);
            if (a is bool x2 && b is bool y2) return x2.CompareTo(y2);
            return string.CompareOrdinal(a.ToString(), b.ToString());
        }

        class Parser
        {
            readonly List<string> _t;
            int _i;
            public Parser(List<string> tokens) { _t = tokens; }
            public bool AtEnd => _i >= _t.Count;
            public string Peek => AtEnd ? null : _t[_i];
            string Next() => AtEnd ? throw new FormatException("Invalid expression: $filter ends too early") : _t[_i++];
            void Expect(string s) { if (Next() != s) throw new FormatException("Invalid expression: '" + s + "' expected in $filter"); }

            public Func<Dictionary<string, JsonNode>, object> Or()
            {
                var left = And();
                while (Peek == "or") { Next(); var l = left; var r = And(); left = c => l(c) is true || r(c) is true; }
                return left;
            }

            Func<Dictionary<string, JsonNode>, object> And()
            {
                var left = Unary();
                while (Peek == "and") { Next(); var l = left; var r = Unary(); left = c => l(c) is true && r(c) is true; }
                return left;
            }

            Func<Dictionary<string, JsonNode>, object> Unary()
            {
                if (Peek == "not") { Next(); var e = Unary(); return c => e(c) is not true; }
                var left = Operand();
                var op = Peek;
                if (op is "eq" or "ne" or "gt" or "ge" or "lt" or "le")
                {
                    Next();
                    var right = Operand();
                    return c =>
                    {
                        var cmp = Compare(left(c), right(c));
                        return op switch { "eq" => cmp == 0, "ne" => cmp != 0, "gt" => cmp > 0, "ge" => cmp >= 0, "lt" => cmp < 0, _ => cmp <= 0 };
                    };
                }
                return left;
            }

            Func<Dictionary<string, JsonNode>, object> Operand()
            {
                var token = Next();
                if (token == "(") { var e = Or(); Expect(")"); return e; }
                var literal = Literal(token);
                if (literal != Missing) return _ => literal;
                var lambda = Regex.Match(token, "^(.+)/(any|all)$");
                if (lambda.Success && Peek == "(")
                {
                    Next();
                    var path = lambda.Groups[1].Value;
                    var any = lambda.Groups[2].Value == "any";
                    if (Peek == ")") { Next(); return c => Resolve(c, path) is JsonArray a && a.Count > 0; }
                    var variable = Next();
                    Expect(":");
                    var body = Or();
                    Expect(")");
                    return c =>
                    {
                        var items = Resolve(c, path) as JsonArray ?? new JsonArray();
                        bool Test(JsonNode item) => body(new Dictionary<string, JsonNode>(c) { [variable] = item }) is true;
                        return any ? items.Any(Test) : items.All(Test);
                    };
                }
                if (!Regex.IsMatch(token, @"^[A-Za-z_][\w/]*$")) throw new FormatException("Invalid expression: '" + token + "' in $filter");
                return c => Value(Resolve(c, token));
            }

            static JsonNode Resolve(Dictionary<string, JsonNode> c, string path)
            {
                var segments = path.Split('/');
                JsonNode node;
                int start;
                if (c.TryGetValue(segments[0], out var bound) && segments[0] != "") { node = bound; start = 1; }
                else { node = c[""]; start = 0; }
                for (int i = start; i < segments.Length; i++)
                    node = (node as JsonObject)?[segments[i]];
                return node;
            }
        }
    }
}
