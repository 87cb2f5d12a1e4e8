// Stands in for the processor service's reader API on 127.0.0.1. POST /api/token with Basic credentials (any
// id and secret) gives {accessToken, tokenType: "Bearer"}; POST /api/quasaro/change takes a change with that
// bearer token (401 without it) and keeps it; GET /api/quasaro/change lists the changes taken, in order.
// Usage: PlusProcessor <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json.Nodes;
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
var tokens = new ConcurrentDictionary<string, string>();
var changes = new ConcurrentQueue<JsonNode>();

app.MapPost("/api/token", (HttpContext ctx) =>
{
    var header = (string)ctx.Request.Headers["Authorization"] ?? "";
    if (!header.StartsWith("Basic ")) return Results.StatusCode(401);
    var client = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = client;
    return Results.Json(new JsonObject { ["accessToken"] = token, ["tokenType"] = "Bearer" });
});

app.MapPost("/api/quasaro/change", async (HttpContext ctx) =>
{
    var header = (string)ctx.Request.Headers["Authorization"] ?? "";
    if (!header.StartsWith("Bearer ") || !tokens.ContainsKey(header.Substring(7))) return Results.StatusCode(401);
    var change = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync());
    if (change?["changeType"] == null || change["objectType"] == null)
        return Results.Json(new JsonObject { ["code"] = 400, ["message"] = "changeType and objectType are required" }, statusCode: 400);
    changes.Enqueue(change);
    return Results.Ok();
});

app.MapGet("/api/quasaro/change", () => Results.Json(new JsonArray(changes.Select(c => c.DeepClone()).ToArray())));

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();
