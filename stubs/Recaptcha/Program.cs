// Stands in for the reCAPTCHA service (v2 checkbox) on 127.0.0.1, under /recaptcha/ as the real one is:
// GET api.js is the widget script (a check box in each .g-recaptcha element; ticking it asks POST api/token?k=<site key>
// for a token and puts it into the form's g-recaptcha-response field); POST api/siteverify (secret, response, remoteip)
// answers {"success":...} and accepts only a token this server handed out, once, within two minutes.
// Usage: Recaptcha <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var issued = new ConcurrentDictionary<string, DateTimeOffset>();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.MapGet("/recaptcha/api.js", (HttpContext ctx) => Results.Text(@"(function () {
  var base = '" + ctx.Request.Scheme + "://" + ctx.Request.Host + @"/recaptcha/';
  document.querySelectorAll('.g-recaptcha').forEach(function (div) {
    var answer = document.createElement('textarea');
    answer.name = answer.id = 'g-recaptcha-response';
    answer.style.display = 'none';
    var box = document.createElement('input');
    box.type = 'checkbox';
    box.onchange = function () {
      answer.value = '';
      if (box.checked) fetch(base + 'api/token?k=' + encodeURIComponent(div.getAttribute('data-sitekey') || ''), { method: 'POST' })
        .then(function (r) { return r.ok ? r.text() : ''; }).then(function (t) { answer.value = t; box.checked = !!t; });
    };
    var label = document.createElement('label');
    label.appendChild(box);
    label.appendChild(document.createTextNode(' I am not a robot'));
    div.appendChild(label);
    div.appendChild(answer);
  });
})();
", "text/javascript"));

app.MapPost("/recaptcha/api/token", (HttpContext ctx) =>
{
    ctx.Response.Headers.AccessControlAllowOrigin = "*";
    if (string.IsNullOrEmpty(ctx.Request.Query["k"])) return Results.BadRequest("missing site key");
    var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    issued[token] = DateTimeOffset.UtcNow;
    return Results.Text(token);
});

app.MapPost("/recaptcha/api/siteverify", async (HttpContext ctx) =>
{
    var form = await ctx.Request.ReadFormAsync();
    string secret = form["secret"], response = form["response"];
    string error = string.IsNullOrEmpty(secret) ? "missing-input-secret"
        : string.IsNullOrEmpty(response) ? "missing-input-response"
        : !issued.TryRemove(response, out var at) ? "invalid-input-response"
        : DateTimeOffset.UtcNow - at > TimeSpan.FromMinutes(2) ? "timeout-or-duplicate" : null;
    if (error != null) return Results.Json(new System.Collections.Generic.Dictionary<string, object> { ["success"] = false, ["error-codes"] = new[] { error } });
    return Results.Json(new { success = true, challenge_ts = DateTimeOffset.UtcNow.ToString("o"), hostname = ctx.Request.Host.Host });
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();
