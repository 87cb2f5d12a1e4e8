// Stands in for the Play video service's API on 127.0.0.1, in memory. POST /api/token with Basic credentials (any id
// and secret) gives {accessToken, tokenType: "Bearer"}; every /api/... call below needs that bearer token (401 without).
// POST /api/assets {containerName, blobName} makes an asset of a blob in the service's storage (connection string
// "AzureStorage", e.g. from CUSTOMCONNSTR_AzureStorage: the account its callers read assets from) and returns {assetId,
// jobId}: the blob is copied into the asset's own container asset-<id> (the caller may delete it then), which GET of the
// asset names, and DELETE removes. Nothing is encoded here: the job finishes at once and the asset is published under
// <stand-in>/streams/<id>/manifest.m3u8 (jobStatus Finished = 2, jobProgress 100). GET/DELETE /api/assets/<id>;
// POST /api/assets/<id>/tracks {key, fileContent, kind, name, language, disabled}, GET/DELETE .../tracks/<key>;
// POST /api/assets/<id>/transcription {languageCode} starts a transcription that never completes (no speech engine);
// GET .../transcription/<key> answers 404 until then; GET /api/clientaccounts/usage gives the tier and hours given at
// start (args: <port, 0 = free one> [tier number, default 1 = Basic] [max hours, default 40] [https: serve HTTPS with a
// self-signed certificate for 127.0.0.1]); encoded hours count 0. Prints "LISTENING <port>".
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Specialized;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
var scheme = args.Length > 3 && args[3] == "https" ? "https" : "http";
builder.WebHost.UseUrls(scheme + "://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
if (scheme == "https") builder.WebHost.ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = SelfSignedCertificate.Make("CN=127.0.0.1, O=PlayService stand-in")));
var app = builder.Build();
int tier = args.Length > 1 ? int.Parse(args[1]) : 1;
double maxHours = args.Length > 2 ? double.Parse(args[2], System.Globalization.CultureInfo.InvariantCulture) : 40;
var tokens = new ConcurrentDictionary<string, string>();
var assets = new ConcurrentDictionary<string, JsonObject>();
var tracks = new ConcurrentDictionary<string, byte[]>();
int jobs = 0;
string baseUrl = null;

bool Authorized(HttpContext ctx)
{
    var header = (string)ctx.Request.Headers["Authorization"] ?? "";
    return header.StartsWith("Bearer ") && tokens.ContainsKey(header.Substring(7));
}

BlobContainerClient AssetContainer(string id) => new BlobServiceClient(app.Configuration.GetConnectionString("AzureStorage")).GetBlobContainerClient("asset-" + id);

IResult Error(int code, string message) => Results.Json(new JsonObject { ["code"] = code, ["message"] = message }, statusCode: code);

app.MapPost("/api/token", (HttpContext ctx) =>
{
    var header = (string)ctx.Request.Headers["Authorization"] ?? "";
    if (!header.StartsWith("Basic ")) return Results.StatusCode(401);
    var client = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = client;
    return Results.Json(new JsonObject { ["accessToken"] = token, ["tokenType"] = "Bearer" });
});

app.MapPost("/api/assets", async (HttpContext ctx) =>
{
    if (!Authorized(ctx)) return Results.StatusCode(401);
    var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
    var container = (string)body?["containerName"];
    var blob = (string)body?["blobName"];
    if (string.IsNullOrEmpty(container) || string.IsNullOrEmpty(blob)) return Error(400, "containerName and blobName are required");
    var id = Guid.NewGuid().ToString("N");
    var jobId = System.Threading.Interlocked.Increment(ref jobs);
    var own = AssetContainer(id);
    await own.CreateAsync();
    await (await own.GetBlobClient(blob).StartCopyFromUriAsync(own.GetParentBlobServiceClient().GetBlobContainerClient(container).GetBlobClient(blob).Uri)).WaitForCompletionAsync();
    assets[id] = new JsonObject
    {
        ["id"] = id,
        ["containerName"] = own.Name,
        ["originalBlobName"] = blob,
        ["uploadContainerName"] = container,
        ["uploadBlobName"] = blob,
        ["manifestUrl"] = baseUrl + "/streams/" + id + "/manifest.m3u8",
        ["lastModified"] = DateTimeOffset.UtcNow.ToString("o"),
        ["jobStatus"] = 2,
        ["jobProgress"] = 100,
        ["textTracks"] = new JsonArray(),
        ["audioTranscriptions"] = new JsonArray()
    };
    return Results.Json(new JsonObject { ["assetId"] = id, ["jobId"] = jobId });
});

app.MapGet("/api/assets/{id}", (HttpContext ctx, string id) =>
    !Authorized(ctx) ? Results.StatusCode(401) : assets.TryGetValue(id, out var a) ? Results.Json(a.DeepClone()) : Error(404, "Asset " + id + " not found"));

app.MapDelete("/api/assets/{id}", (HttpContext ctx, string id) =>
{
    if (!Authorized(ctx)) return Results.StatusCode(401);
    if (!assets.TryRemove(id, out _)) return Error(404, "Asset " + id + " not found");
    AssetContainer(id).DeleteIfExists();
    foreach (var key in tracks.Keys.Where(k => k.StartsWith(id + "/"))) tracks.TryRemove(key, out _);
    return Results.Ok();
});

app.MapPost("/api/assets/{id}/tracks", async (HttpContext ctx, string id) =>
{
    if (!Authorized(ctx)) return Results.StatusCode(401);
    if (!assets.TryGetValue(id, out var asset)) return Error(404, "Asset " + id + " not found");
    var body = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
    var key = (string)body?["key"];
    if (string.IsNullOrEmpty(key) || body["fileContent"] == null) return Error(400, "key and fileContent are required");
    tracks[id + "/" + key] = Convert.FromBase64String((string)body["fileContent"]);
    lock (asset)
    {
        var list = asset["textTracks"].AsArray();
        foreach (var old in list.Where(t => (string)t["key"] == key).ToList()) list.Remove(old);
        list.Add(new JsonObject
        {
            ["key"] = key,
            ["uri"] = baseUrl + "/api/assets/" + id + "/tracks/" + key,
            ["name"] = body["name"]?.DeepClone(),
            ["kind"] = body["kind"]?.DeepClone(),
            ["language"] = body["language"]?.DeepClone(),
            ["disabled"] = body["disabled"]?.DeepClone()
        });
        asset["lastModified"] = DateTimeOffset.UtcNow.ToString("o");
    }
    return Results.Ok();
});

app.MapGet("/api/assets/{id}/tracks/{key}", (HttpContext ctx, string id, string key) =>
    !Authorized(ctx) ? Results.StatusCode(401) : tracks.TryGetValue(id + "/" + key, out var data) ? Results.Bytes(data, "text/vtt") : Error(404, "Track " + key + " not found"));

app.MapDelete("/api/assets/{id}/tracks/{key}", (HttpContext ctx, string id, string key) =>
{
    if (!Authorized(ctx)) return Results.StatusCode(401);
    if (!assets.TryGetValue(id, out var asset)) return Error(404, "Asset " + id + " not found");
    var removed = tracks.TryRemove(id + "/" + key, out _);
    lock (asset)
    {
        var list = asset["textTracks"].AsArray();
        foreach (var old in list.Where(t => (string)t["key"] == key).ToList()) list.Remove(old);
    }
    return Results.Json(removed);
});

app.MapPost("/api/assets/{id}/transcription", async (HttpContext ctx, string id) =>
{
    if (!Authorized(ctx)) return Results.StatusCode(401);
    if (!assets.TryGetValue(id, out var asset)) return Error(404, "Asset " + id + " not found");
    var language = (string)JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync())?["languageCode"];
    lock (asset)
    {
        var list = asset["audioTranscriptions"].AsArray();
        var existing = list.FirstOrDefault(t => (string)t["language"] == language);
        if (existing == null)
        {
            existing = new JsonObject { ["subtitlePath"] = "transcription-" + (language ?? "auto") + ".vtt", ["language"] = language, ["progress"] = 0, ["originalAudioStreamIndex"] = 0 };
            list.Add(existing);
        }
        return Results.Json(new JsonObject { ["jobId"] = "transcription-" + id + "-" + (language ?? "auto"), ["language"] = language, ["progress"] = existing["progress"].DeepClone() });
    }
});

app.MapGet("/api/assets/{id}/transcription/{key}", (HttpContext ctx, string id, string key) =>
    !Authorized(ctx) ? Results.StatusCode(401) : Error(404, "Transcription " + key + " is not ready"));

app.MapGet("/api/clientaccounts/usage", (HttpContext ctx) =>
    !Authorized(ctx) ? Results.StatusCode(401) : Results.Json(new JsonObject { ["tier"] = tier, ["totalEncodedHours"] = 0.0, ["totalUploadedHours"] = 0.0, ["maxHours"] = maxHours }));

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
var port = new Uri(address).Port;
baseUrl = scheme + "://127.0.0.1:" + port;
Console.WriteLine("LISTENING " + port);
Console.Out.Flush();
await app.WaitForShutdownAsync();
