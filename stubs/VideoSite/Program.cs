// Stands in for the video-sharing site's old sign-in and upload API on 127.0.0.1:
//   POST /accounts/ClientLogin (form Email, Passwd, service) -> "Auth=<token>", 403 without both credentials;
//   POST /feeds/api/users/default/uploads (Authorization "GoogleLogin auth=<token>", X-GData-Key, multipart/related
//        body: Atom entry, then the video) -> an Atom entry whose watch link carries the video id, a hash of the video;
//   GET  /vi/<id>/0.jpg -> the preview image (preview.jpg) of an uploaded video, 404 for unknown ids.
// Usage: VideoSite <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var tokens = new ConcurrentDictionary<string, string>();
var videos = new ConcurrentDictionary<string, int>();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.MapPost("/accounts/ClientLogin", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string email = form["Email"], password = form["Passwd"];
    if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password) || form["service"] != "youtube")
        return Results.Text("Error=BadAuthentication\n", statusCode: 403);
    var token = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(email + "\n" + password + "\n" + Guid.NewGuid())));
    tokens[token] = email;
    return Results.Text("SID=" + token[..16] + "\nLSID=" + token[16..32] + "\nAuth=" + token + "\n");
});

app.MapPost("/feeds/api/users/default/uploads", async (HttpContext ctx) =>
{
    var auth = (string)ctx.Request.Headers.Authorization ?? "";
    if (!auth.StartsWith("GoogleLogin auth=") || !tokens.ContainsKey(auth.Substring(17)))
        return Results.StatusCode(401);
    if (!((string)ctx.Request.Headers["X-GData-Key"] ?? "").StartsWith("key="))
        return Results.StatusCode(403);
    var boundary = ((string)ctx.Request.ContentType ?? "").Split("boundary=").Skip(1).FirstOrDefault();
    if (string.IsNullOrEmpty(boundary))
        return Results.BadRequest("multipart/related body expected");
    var body = new MemoryStream();
    await ctx.Request.Body.CopyToAsync(body);
    var bytes = body.ToArray();
    // the video is the second part: after its headers' blank line, up to the closing boundary
    var marker = Encoding.ASCII.GetBytes("--" + boundary);
    var second = IndexOf(bytes, marker, IndexOf(bytes, marker, 0) + marker.Length);
    var start = second < 0 ? -1 : IndexOf(bytes, Encoding.ASCII.GetBytes("\r\n\r\n"), second);
    var end = LastIndexOf(bytes, Encoding.ASCII.GetBytes("\r\n--" + boundary + "--"));
    if (start < 0 || end < start + 4)
        return Results.BadRequest("no video part");
    var video = bytes[(start + 4)..end];
    var id = Convert.ToBase64String(SHA256.HashData(video))[..11].Replace('+', '-').Replace('/', '_');
    videos[id] = video.Length;
    var title = System.Security.SecurityElement.Escape((string)ctx.Request.Headers["Slug"] ?? "");
    return Results.Text("<?xml version='1.0' encoding='UTF-8'?><entry xmlns='http://www.w3.org/2005/Atom'><id>tag:youtube.com,2008:video:" + id +
        "</id><title>" + title + "</title><link rel='alternate' type='text/html' href='http://www.youtube.com/watch?v=" + id +
        "&amp;feature=youtube_gdata'/></entry>", "application/atom+xml", statusCode: 201);
});

app.MapGet("/vi/{id}/0.jpg", (string id) =>
    videos.ContainsKey(id) ? Results.File(Path.Combine(AppContext.BaseDirectory, "preview.jpg"), "image/jpeg") : Results.NotFound());

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();

static int IndexOf(byte[] data, byte[] pattern, int from)
{
    for (var i = Math.Max(0, from); i <= data.Length - pattern.Length; i++)
        if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
    return -1;
}

static int LastIndexOf(byte[] data, byte[] pattern)
{
    for (var i = data.Length - pattern.Length; i >= 0; i--)
        if (data.AsSpan(i, pattern.Length).SequenceEqual(pattern)) return i;
    return -1;
}
