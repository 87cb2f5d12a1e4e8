// Stands in for the hosted translator function (POST /api/Translate?languages=a,b, header X-Functions-Key) on
// 127.0.0.1. It has no dictionary: each text comes back marked with its target language, "[sv] text".
// Usage: Translator <port, 0 = free one>; prints "LISTENING <port>".
using System.IO;
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.MapPost("/api/Translate", async (HttpContext ctx) =>
{
    if (string.IsNullOrEmpty(ctx.Request.Headers["X-Functions-Key"]))
        return Results.StatusCode(401);
    string[] texts;
    try { texts = JsonSerializer.Deserialize<string[]>(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
    catch (JsonException) { return Results.BadRequest("Request body must be a JSON array of strings"); }
    if (texts == null)
        return Results.BadRequest("Request body must be a JSON array of strings");
    var languages = ((string)ctx.Request.Query["languages"] ?? "").Split(',', System.StringSplitOptions.RemoveEmptyEntries);
    if (languages.Length == 0) languages = new[] { "en" };
    return Results.Json(texts.Select(t => new
    {
        translations = languages.Select(l => new { text = new[] { "[" + l + "] " + t }, to = l })
    }));
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
System.Console.WriteLine("LISTENING " + new System.Uri(address).Port);
System.Console.Out.Flush();
await app.WaitForShutdownAsync();
