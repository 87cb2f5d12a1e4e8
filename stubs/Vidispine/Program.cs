// Stands in for the video media-asset server's REST API under /API/ on 127.0.0.1 (Basic auth; any user and
// password are taken). Everything is kept in memory, from what it was sent:
//   version; storage[/id[/file]]; shape-tag[/name]; item[/id[/shape[/id]|/uri|/posters|/transcode]];
//   import (from a file:// or http:// uri) and import/raw (chunks with "size"/"index" headers, per transferId);
//   transfer/id; job[/id]; resource[/type[/id]]; task-definition/...; configuration/properties[/key].
// Imports and transcodes run ffmpeg: each requested tag is transcoded to the format of its shape tag, posters
// are frames at the asked second. Files are served at /files/<item>/<shape> and posters at
// /API/thumbnail/<item>/<item>;version=0/<seconds>. Jobs stay STARTED for at least a second, like a real server.
// Usage: Vidispine <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();
var server = new Server(Path.Combine(Path.GetTempPath(), "vidispine-standin-" + Guid.NewGuid().ToString("N")));

app.Run(async ctx =>
{
    var path = ctx.Request.Path.Value ?? "";
    if (path.StartsWith("/files/"))
    {
        await server.ServeFile(ctx, path.Substring(7));
        return;
    }
    if (!path.StartsWith("/API/"))
    {
        ctx.Response.StatusCode = 404;
        return;
    }
    if (!((string)ctx.Request.Headers["Authorization"] ?? "").StartsWith("Basic "))
    {
        ctx.Response.StatusCode = 401;
        ctx.Response.Headers["WWW-Authenticate"] = "Basic realm=\"API\"";
        return;
    }
    server.BaseUrl = "http://" + ctx.Request.Host.Value;
    var body = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(body);
    (int status, object result) answer;
    try
    {
        answer = server.Handle(ctx.Request.Method, path.Substring(5), ctx.Request.Query, ctx.Request.Headers, body.ToArray());
    }
    catch (KeyNotFoundException e)
    {
        answer = (404, e.Message);
    }
    catch (Exception e) when (e is ArgumentException || e is FormatException || e is JsonException || e is InvalidOperationException)
    {
        answer = (400, e.Message);
    }
    ctx.Response.StatusCode = answer.status;
    if (answer.result is byte[] bytes)
    {
        ctx.Response.ContentType = "image/jpeg";
        await ctx.Response.Body.WriteAsync(bytes);
    }
    else if (answer.result is string text)
    {
        ctx.Response.ContentType = "text/plain";
        await ctx.Response.WriteAsync(text);
    }
    else if (answer.result != null)
    {
        ctx.Response.ContentType = "application/json";
        await ctx.Response.WriteAsync(((JsonNode)answer.result).ToJsonString());
    }
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();

class Shape { public string Id, Tag, MimeType, File; }

class Item
{
    public string Id, Name;
    public List<Shape> Shapes = new List<Shape>();
    public SortedDictionary<double, string> Posters = new SortedDictionary<double, string>();
    public JsonNode Probe;
}

class Job { public string Id, Type, Status = "STARTED"; public DateTime Started = DateTime.UtcNow; public Dictionary<string, string> Data = new Dictionary<string, string>(); }

class Transfer { public string Id, File, JobId, State = "WAITING"; public long Transferred; }

class Server
{
    readonly string _dir;
    readonly object _lock = new object();
    int _next;
    readonly Dictionary<string, JsonObject> _storages = new Dictionary<string, JsonObject>();
    readonly Dictionary<string, JsonObject> _shapeTags = new Dictionary<string, JsonObject>();
    readonly ConcurrentDictionary<string, Item> _items = new ConcurrentDictionary<string, Item>();
    readonly ConcurrentDictionary<string, Job> _jobs = new ConcurrentDictionary<string, Job>();
    readonly Dictionary<string, Transfer> _transfers = new Dictionary<string, Transfer>();
    readonly Dictionary<string, JsonObject> _resources = new Dictionary<string, JsonObject>();
    readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
    readonly Dictionary<string, JsonNode> _taskDefinitions = new Dictionary<string, JsonNode>();

    public string BaseUrl;

    public Server(string dir) { _dir = dir; Directory.CreateDirectory(dir); }

    string NewId() => "VX-" + Interlocked.Increment(ref _next);

    static JsonObject Obj(params (string, JsonNode)[] members)
    {
        var o = new JsonObject();
        foreach (var (k, v) in members) o[k] = v;
        return o;
    }

    static JsonArray Arr(IEnumerable<JsonNode> nodes) => new JsonArray(nodes.ToArray());

    static JsonObject Read(byte[] body) => body.Length == 0 ? new JsonObject() : JsonNode.Parse(body).AsObject();

    // A document sent as XML (the server's own schema) in its JSON form: an element with children is an object,
    // a repeated element or one of the schema's lists (channel, stream, preset, profile) an array, a number a number.
    static JsonNode FromXml(System.Xml.Linq.XElement element)
    {
        if (!element.HasElements) return int.TryParse(element.Value, out var number) ? JsonValue.Create(number) : long.TryParse(element.Value, out var big) ? JsonValue.Create(big) : JsonValue.Create(element.Value);
        var result = new JsonObject();
        foreach (var group in element.Elements().GroupBy(e => e.Name.LocalName))
            result[group.Key] = group.Count() > 1 || new[] { "channel", "stream", "preset", "profile" }.Contains(group.Key)
                ? Arr(group.Select(FromXml)) : FromXml(group.First());
        return result;
    }

    public (int, object) Handle(string method, string path, IQueryCollection query, IHeaderDictionary headers, byte[] body)
    {
        // Matrix parameters (";type=RAW_IMPORT", ";first=1;number=10") are read off each segment.
        var segments = path.Split('/').Select(s => s.Split(';')[0]).ToArray();
        var matrix = path.Split('/').SelectMany(s => s.Split(';').Skip(1)).Select(p => p.Split('=', 2)).ToDictionary(p => p[0], p => p.Length > 1 ? p[1] : "");
        switch (segments[0])
        {
            case "version":
                return (200, Obj(("component", Arr(new JsonNode[] { Obj(("name", "VidiCore"), ("version", "5.0.0")) })),
                    ("licenseInfo", Obj(("itemNumber", Obj(("allowed", -1), ("current", _items.Count))), ("licenseStatus", "VALID")))));
            case "storage": return Storage(method, segments, body);
            case "shape-tag": return ShapeTag(method, segments, body);
            case "item": return ItemCall(method, segments, query, matrix);
            case "import" when segments.Length == 1: return Import(query);
            case "import": return ImportRaw(query, headers, body);
            case "transfer":
                lock (_lock)
                {
                    var t = _transfers.TryGetValue(segments[1], out var tr) ? tr : throw new KeyNotFoundException("No transfer " + segments[1]);
                    return (200, Obj(("name", segments[1]), ("state", t.State), ("transferred", t.Transferred), ("fileId", t.File)));
                }
            case "job" when segments.Length == 1:
                var jobs = _jobs.Values.OrderBy(j => j.Started).Select(JobDocument).ToList();
                return (200, Obj(("hits", jobs.Count), ("job", Arr(jobs))));
            case "job" when method == "DELETE":
                Get(_jobs, segments[1]).Status = "ABORTED";
                return (200, null);
            case "job": return (200, JobDocument(Get(_jobs, segments[1])));
            case "thumbnail": return Poster(segments, path);
            case "resource": return Resource(method, segments, body);
            case "task-definition":
                lock (_lock)
                {
                    var key = string.Join("/", segments.Skip(1));
                    if (method == "PUT") { _taskDefinitions[key] = JsonNode.Parse(body); return (200, _taskDefinitions[key].DeepClone()); }
                    if (_taskDefinitions.TryGetValue(key, out var definition)) return (200, definition.DeepClone());
                    var step = segments.Length > 4 && int.TryParse(segments[4], out var s) ? s : 0;
                    return (200, Obj(("jobType", segments.Length > 2 ? segments[2] : null), ("step", step)));
                }
            case "configuration" when segments.Length > 1 && segments[1] == "properties":
                lock (_lock)
                {
                    if (method == "PUT")
                    {
                        var property = Read(body);
                        _properties[(string)property["key"]] = (string)property["value"];
                        return (200, null);
                    }
                    if (segments.Length > 2)
                        return _properties.TryGetValue(segments[2], out var value) ? (200, Obj(("key", segments[2]), ("value", value))) : (404, "No property " + segments[2]);
                    return (200, Obj(("property", Arr(_properties.Select(p => (JsonNode)Obj(("key", p.Key), ("value", p.Value)))))));
                }
        }
        return (404, "Unknown path " + path);
    }

    static T Get<T>(ConcurrentDictionary<string, T> d, string id) => d.TryGetValue(id, out var v) ? v : throw new KeyNotFoundException("Not found: " + id);

    static JsonNode JobDocument(Job job) => Obj(("jobId", job.Id), ("status", job.Status), ("type", job.Type), ("user", "admin"),
        ("started", job.Started.ToString("o")), ("priority", "MEDIUM"),
        ("data", Arr(job.Data.Select(d => (JsonNode)Obj(("key", d.Key), ("value", d.Value))))));

    (int, object) Storage(string method, string[] segments, byte[] body)
    {
        lock (_lock)
        {
            if (segments.Length == 1 && method == "POST")
            {
                var storage = Read(body);
                storage["id"] = NewId();
                storage["state"] = "NONE";
                _storages[(string)storage["id"]] = storage;
                return (200, WithFree(storage));
            }
            if (segments.Length == 1)
                return (200, Obj(("storage", Arr(_storages.Values.Select(WithFree)))));
            if (!_storages.TryGetValue(segments[1], out var found)) return (404, "No storage " + segments[1]);
            if (method == "DELETE") { _storages.Remove(segments[1]); return (200, null); }
            if (segments.Length > 2 && segments[2] == "file")
                return (200, Obj(("hits", 0), ("file", new JsonArray())));
            return (200, WithFree(found));
        }
    }

    JsonNode WithFree(JsonObject storage)
    {
        var copy = storage.DeepClone().AsObject();
        var used = _items.Values.SelectMany(i => i.Shapes).Sum(s => new FileInfo(s.File).Length);
        copy["freeCapacity"] = ((long?)storage["capacity"] ?? 0) - used;
        return copy;
    }

    (int, object) ShapeTag(string method, string[] segments, byte[] body)
    {
        lock (_lock)
        {
            if (segments.Length == 1) return (200, Obj(("uri", Arr(_shapeTags.Keys.Select(k => (JsonNode)k)))));
            if (segments.Length > 2 && segments[2] == "script") { (_shapeTags.TryGetValue(segments[1], out var scripted) ? scripted : throw new KeyNotFoundException("No shape tag " + segments[1]))["script"] = System.Text.Encoding.UTF8.GetString(body); return (200, null); }
            if (method == "PUT" || method == "POST") { var tag = body.Length > 0 && body[0] == '<' ? FromXml(System.Xml.Linq.XElement.Parse(System.Text.Encoding.UTF8.GetString(body))).AsObject() : Read(body); tag["name"] ??= segments[1]; _shapeTags[segments[1]] = tag; return (200, tag.DeepClone()); }
            if (method == "DELETE") { _shapeTags.Remove(segments[1]); return (200, null); }
            return _shapeTags.TryGetValue(segments[1], out var found) ? (200, found.DeepClone()) : (404, "No shape tag " + segments[1]);
        }
    }

    (int, object) ItemCall(string method, string[] segments, IQueryCollection query, Dictionary<string, string> matrix)
    {
        // "item" and "item/" list the items
        if (segments.Length == 1 || (segments.Length == 2 && segments[1] == ""))
        {
            var first = matrix.TryGetValue("first", out var f) ? int.Parse(f) : 1;
            var number = matrix.TryGetValue("number", out var n) ? int.Parse(n) : 100;
            var items = _items.Values.OrderBy(i => i.Id).ToList();
            return (200, Obj(("hits", items.Count), ("item", Arr(items.Skip(first - 1).Take(number).Select(i => (JsonNode)Obj(("id", i.Id), ("metadata", Metadata(i))))))));
        }
        var item = Get(_items, segments[1]);
        if (segments.Length == 2 && method == "DELETE")
        {
            _items.TryRemove(item.Id, out _);
            return (200, null);
        }
        if (segments.Length == 2)
        {
            var tag = query["tag"].ToString();
            var shapes = item.Shapes.Where(s => string.IsNullOrEmpty(tag) || s.Tag == tag).Select(s => ShapeDocument(item, s));
            return (200, Obj(("id", item.Id), ("shape", Arr(shapes)), ("metadata", Metadata(item)),
                ("posters", Obj(("uri", Arr(PosterUris(item)))))));
        }
        switch (segments[2])
        {
            case "shape" when segments.Length == 3:
                return (200, Obj(("uri", Arr(item.Shapes.Select(s => (JsonNode)s.Id)))));
            case "shape":
                var shape = item.Shapes.FirstOrDefault(s => s.Id == segments[3]) ?? throw new KeyNotFoundException("No shape " + segments[3]);
                return (200, ShapeDocument(item, shape));
            case "uri":
                var wanted = query["tag"].ToString();
                return (200, Obj(("uri", Arr(item.Shapes.Where(s => string.IsNullOrEmpty(wanted) || s.Tag == wanted)
                    .Select(s => (JsonNode)(BaseUrl + "/files/" + item.Id + "/" + s.Id))))));
            case "posters":
                return (200, Obj(("id", item.Id), ("posters", Obj(("uri", Arr(PosterUris(item)))))));
            case "transcode" when method == "POST":
                var job = NewJob("TRANSCODE");
                job.Data["itemId"] = item.Id;
                var tags = Tags(query["tag"]);
                var posters = Tags(query["createPosters"]).Select(p => double.Parse(p, CultureInfo.InvariantCulture)).ToList();
                Run(job, () =>
                {
                    foreach (var t in tags) Transcode(item, t);
                    foreach (var p in posters) MakePoster(item, p);
                });
                return (200, JobDocument(job));
        }
        return (404, "Unknown item path");
    }

    IEnumerable<JsonNode> PosterUris(Item item)
    {
        lock (item) return item.Posters.Keys.Select(t => (JsonNode)(BaseUrl + "/API/thumbnail/" + item.Id + "/" + item.Id + ";version=0/" + t.ToString(CultureInfo.InvariantCulture))).ToList();
    }

    (int, object) Poster(string[] segments, string path)
    {
        var item = Get(_items, segments[1]);
        var time = double.Parse(path.Substring(path.LastIndexOf('/') + 1), CultureInfo.InvariantCulture);
        lock (item)
            return item.Posters.TryGetValue(time, out var file) ? (200, File.ReadAllBytes(file)) : (404, "No poster at " + time);
    }

    static List<string> Tags(string value) =>
        (value ?? "").Split(',').Select(t => t.Trim()).Where(t => t.Length > 0).ToList();

    JsonNode ShapeDocument(Item item, Shape shape)
    {
        var document = Obj(("id", shape.Id), ("tag", Arr(new JsonNode[] { shape.Tag })), ("mimeType", Arr(new JsonNode[] { shape.MimeType })),
            ("containerComponent", Obj(("id", shape.Id + "-C"), ("file", Arr(new JsonNode[] { Obj(("id", shape.Id + "-F"), ("path", Path.GetFileName(shape.File)),
                ("size", new FileInfo(shape.File).Length), ("state", "CLOSED"), ("uri", Arr(new JsonNode[] { BaseUrl + "/files/" + item.Id + "/" + shape.Id }))) })))));
        var streams = Probe(shape.File)?["streams"]?.AsArray() ?? new JsonArray();
        var video = streams.Where(s => (string)s["codec_type"] == "video").Select(s => (JsonNode)Obj(("codec", (string)s["codec_name"]),
            ("bitrate", long.TryParse((string)s["bit_rate"], out var b) ? b : 0),
            ("resolution", Obj(("width", (int)s["width"]), ("height", (int)s["height"]))),
            ("metadata", Arr((s["tags"]?["rotate"] != null ? new[] { (JsonNode)Obj(("key", "rotate"), ("value", (string)s["tags"]["rotate"])) } : new JsonNode[0]))))).ToList();
        var audio = streams.Where(s => (string)s["codec_type"] == "audio").Select(s => (JsonNode)Obj(("codec", (string)s["codec_name"]),
            ("bitrate", long.TryParse((string)s["bit_rate"], out var b) ? b : 0))).ToList();
        // A shape without video or audio has no such component list at all, as the server sends it.
        if (video.Count > 0) document["videoComponent"] = Arr(video);
        if (audio.Count > 0) document["audioComponent"] = Arr(audio);
        return document;
    }

    JsonNode Metadata(Item item)
    {
        var original = item.Shapes.FirstOrDefault(s => s.Tag == "original");
        var fields = new List<(string, string)> { ("itemId", item.Id), ("originalFilename", item.Name), ("mediaType", "video") };
        var probe = original == null ? null : item.Probe ??= Probe(original.File);
        var video = probe?["streams"]?.AsArray().FirstOrDefault(s => (string)s["codec_type"] == "video");
        if (video != null)
        {
            fields.Add(("originalWidth", ((int)video["width"]).ToString()));
            fields.Add(("originalHeight", ((int)video["height"]).ToString()));
            fields.Add(("originalVideoCodec", (string)video["codec_name"]));
        }
        if (probe?["format"]?["duration"] != null) fields.Add(("durationSeconds", (string)probe["format"]["duration"]));
        if (probe?["format"]?["format_name"] != null) fields.Add(("originalFormat", (string)probe["format"]["format_name"]));
        return Obj(("revision", "1"), ("timespan", Arr(new JsonNode[] { Obj(("start", "-INF"), ("end", "+INF"),
            ("field", Arr(fields.Select(f => (JsonNode)Obj(("name", f.Item1), ("value", Arr(new JsonNode[] { Obj(("value", f.Item2)) }))))))) })));
    }

    Job NewJob(string type)
    {
        var job = new Job { Id = NewId(), Type = type };
        _jobs[job.Id] = job;
        return job;
    }

    void Run(Job job, Action work) => Task.Run(() =>
    {
        try
        {
            work();
            Thread.Sleep(Math.Max(0, 1000 - (int)(DateTime.UtcNow - job.Started).TotalMilliseconds));
            if (job.Status != "ABORTED") job.Status = "FINISHED";
        }
        catch (Exception e)
        {
            job.Data["error"] = e.Message;
            job.Status = "FAILED_TOTAL";
        }
    });

    (int, object) Import(IQueryCollection query)
    {
        var uri = new Uri(query["uri"].ToString());
        var job = NewJob("PLACEHOLDER_IMPORT");
        var tags = Tags(query["tag"]);
        Run(job, () =>
        {
            var name = Path.GetFileName(uri.LocalPath);
            var file = Path.Combine(_dir, Guid.NewGuid().ToString("N") + Path.GetExtension(name));
            if (uri.IsFile) File.Copy(uri.LocalPath, file);
            else using (var http = new HttpClient()) File.WriteAllBytes(file, http.GetByteArrayAsync(uri).Result);
            var item = NewItem(name, file);
            job.Data["itemId"] = item.Id;
            foreach (var t in tags) Transcode(item, t);
        });
        return (200, JobDocument(job));
    }

    (int, object) ImportRaw(IQueryCollection query, IHeaderDictionary headers, byte[] body)
    {
        var transferId = query["transferId"].ToString();
        var size = long.Parse(headers["size"].ToString());
        var index = long.Parse(headers["index"].ToString());
        Transfer transfer;
        lock (_lock)
        {
            if (!_transfers.TryGetValue(transferId, out transfer) || transfer.State == "FINISHED" && transfer.JobId != null && _jobs[transfer.JobId].Status == "FAILED_TOTAL")
            {
                transfer = new Transfer { Id = transferId, File = Path.Combine(_dir, Guid.NewGuid().ToString("N") + Path.GetExtension(query["filename"].ToString())) };
                transfer.JobId = NewJob("RAW_IMPORT").Id;
                _jobs[transfer.JobId].Status = "WAITING";
                _transfers[transferId] = transfer;
            }
            if (index > transfer.Transferred) throw new ArgumentException($"Chunk at {index} leaves a gap after {transfer.Transferred}");
            using (var stream = new FileStream(transfer.File, FileMode.OpenOrCreate))
            {
                stream.Position = index;
                stream.Write(body, 0, body.Length);
            }
            transfer.Transferred = Math.Max(transfer.Transferred, index + body.Length);
            transfer.State = transfer.Transferred >= size ? "FINISHED" : "FINISHED_PART";
        }
        var job = _jobs[transfer.JobId];
        if (transfer.State == "FINISHED" && job.Status == "WAITING")
        {
            job.Status = "STARTED";
            job.Started = DateTime.UtcNow;
            var tags = Tags(query["tag"]);
            var name = query["filename"].ToString();
            Run(job, () =>
            {
                var item = NewItem(name, transfer.File);
                job.Data["itemId"] = item.Id;
                foreach (var t in tags) Transcode(item, t);
            });
        }
        return (200, JobDocument(job));
    }

    Item NewItem(string name, string file)
    {
        var item = new Item { Id = NewId(), Name = name };
        item.Shapes.Add(new Shape { Id = NewId(), Tag = "original", MimeType = MimeType(Path.GetExtension(file)), File = file });
        _items[item.Id] = item;
        return item;
    }

    static string MimeType(string extension)
    {
        switch (extension.ToLowerInvariant())
        {
            case ".mp4": case ".m4v": return "video/mp4";
            case ".webm": return "video/webm";
            case ".mov": return "video/quicktime";
            case ".avi": return "video/x-msvideo";
            case ".ogv": return "video/ogg";
            default: return "application/octet-stream";
        }
    }

    void Transcode(Item item, string tag)
    {
        JsonObject preset;
        lock (_lock)
            if (!_shapeTags.TryGetValue(tag, out preset)) throw new InvalidOperationException("No shape tag " + tag);
        lock (item)
            if (item.Shapes.Any(s => s.Tag == tag)) return;
        var format = ((string)preset["format"] ?? "mp4").ToLowerInvariant();
        var original = item.Shapes.First(s => s.Tag == "original");
        var file = Path.Combine(_dir, Guid.NewGuid().ToString("N") + "." + format);
        var codecs = format == "webm" ? "-c:v libvpx -deadline realtime -c:a libvorbis" : format == "mp4" ? "-c:v libx264 -preset ultrafast -pix_fmt yuv420p -c:a aac -movflags +faststart" : "";
        var width = (int?)preset["video"]?["scaling"]?["width"] ?? 0;
        var height = (int?)preset["video"]?["scaling"]?["height"] ?? 0;
        var scale = width > 0 || height > 0 ? $"-vf scale={(width > 0 ? width : -2)}:{(height > 0 ? height : -2)}" : "";
        Ffmpeg($"-i \"{original.File}\" {codecs} {scale} \"{file}\"");
        lock (item) item.Shapes.Add(new Shape { Id = NewId(), Tag = tag, MimeType = "video/" + format, File = file });
    }

    void MakePoster(Item item, double seconds)
    {
        var original = item.Shapes.First(s => s.Tag == "original");
        var file = Path.Combine(_dir, Guid.NewGuid().ToString("N") + ".jpg");
        Ffmpeg($"-ss {seconds.ToString(CultureInfo.InvariantCulture)} -i \"{original.File}\" -frames:v 1 \"{file}\"");
        if (!File.Exists(file)) throw new InvalidOperationException("No frame at " + seconds + " s");
        lock (item) item.Posters[seconds] = file;
    }

    static void Ffmpeg(string arguments)
    {
        using var process = Process.Start(new ProcessStartInfo("ffmpeg", "-v error -y " + arguments) { UseShellExecute = false, RedirectStandardError = true });
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        if (process.ExitCode != 0) throw new InvalidOperationException("ffmpeg: " + error);
    }

    static JsonNode Probe(string file)
    {
        try
        {
            using var process = Process.Start(new ProcessStartInfo("ffprobe", $"-v error -print_format json -show_format -show_streams \"{file}\"") { UseShellExecute = false, RedirectStandardOutput = true });
            var output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return process.ExitCode == 0 ? JsonNode.Parse(output) : null;
        }
        catch (System.ComponentModel.Win32Exception)
        {
            return null;
        }
    }

    (int, object) Resource(string method, string[] segments, byte[] body)
    {
        lock (_lock)
        {
            if (segments.Length == 1 && method == "POST")
            {
                var resource = Read(body);
                resource["id"] = NewId();
                resource["state"] ??= "ONLINE";
                _resources[(string)resource["id"]] = resource;
                return (200, resource.DeepClone());
            }
            if (segments.Length == 1)
                return (200, Obj(("resourcetype", Arr(_resources.Values.SelectMany(ResourceTypes).Distinct().Select(t => (JsonNode)Obj(("type", t), ("url", BaseUrl + "/API/resource/" + t)))))));
            var id = segments[segments.Length - 1];
            if (segments.Length == 3 || _resources.ContainsKey(id))
            {
                if (!_resources.TryGetValue(id, out var found)) return (404, "No resource " + id);
                if (method == "DELETE") { _resources.Remove(id); return (200, null); }
                return (200, found.DeepClone());
            }
            return (200, Obj(("resource", Arr(_resources.Values.Where(r => ResourceTypes(r).Contains(segments[1])).Select(r => r.DeepClone())))));
        }
    }

    static IEnumerable<string> ResourceTypes(JsonObject resource) =>
        resource.Where(p => p.Value is JsonObject).Select(p => p.Key.ToLowerInvariant());

    public async Task ServeFile(HttpContext ctx, string rest)
    {
        var parts = rest.Split('/');
        if (parts.Length != 2 || !_items.TryGetValue(parts[0], out var item) || item.Shapes.FirstOrDefault(s => s.Id == parts[1]) is not Shape shape)
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.ContentType = shape.MimeType;
        ctx.Response.ContentLength = new FileInfo(shape.File).Length;
        if (ctx.Request.Method != "HEAD") await ctx.Response.SendFileAsync(shape.File);
    }
}
