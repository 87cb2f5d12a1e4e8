// Stands in for the SendGrid mail API (POST /v3/mail/send) on 127.0.0.1: keeps every mail it accepts,
// GET /v3/received lists them. Usage: MailServer <port, 0 = free one>; prints "LISTENING <port>".
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var received = new List<JsonNode>();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.MapPost("/v3/mail/send", async (HttpContext ctx) =>
{
    var auth = ctx.Request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || auth.Length <= 7)
        return Results.Json(Errors("The provided authorization grant is invalid, expired, or revoked", null), statusCode: 401);
    JsonNode mail;
    try { mail = JsonNode.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()); }
    catch (JsonException) { return Results.Json(Errors("Bad Request", null), statusCode: 400); }
    var to = mail?["personalizations"]?.AsArray().SelectMany(p => p?["to"]?.AsArray() ?? new JsonArray()).ToList();
    if (to == null || to.Count == 0)
        return Results.Json(Errors("The to array is required for all personalization objects, and must have at least one email object with a valid email address.", "personalizations.0.to"), statusCode: 400);
    if (string.IsNullOrEmpty((string)mail["from"]?["email"]))
        return Results.Json(Errors("The from object must be provided for every email send.", "from"), statusCode: 400);
    if (mail["template_id"] == null && (mail["content"] == null || mail["subject"] == null && mail["personalizations"][0]?["subject"] == null))
        return Results.Json(Errors("A subject and content are required unless a template_id is given.", "content"), statusCode: 400);
    lock (received) received.Add(mail);
    return Results.StatusCode(202);
});
app.MapGet("/v3/received", () => { lock (received) return Results.Text(new JsonArray(received.Select(m => m.DeepClone()).ToArray()).ToJsonString(), "application/json"); });

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
System.Console.WriteLine("LISTENING " + new System.Uri(address).Port);
System.Console.Out.Flush();
await app.WaitForShutdownAsync();

static object Errors(string message, string field) => new { errors = new[] { new { message, field, help = (string)null } } };
