// Stands in for a WS-Federation identity provider (ADFS, Microsoft Entra ID) on 127.0.0.1, over HTTPS with a
// self-signed certificate made at start (subject "CN=127.0.0.1, O=IdentityProvider stand-in, OU=.."; GET /certificate
// gives it as PEM, to trust), which also signs the tokens. GET /metadata: federation metadata (issuer, signing
// certificate, passive sign-in endpoint "/"). GET or POST /?wa=wsignin1.0&wtrealm=..&wctx=..[&wreply=..]: a page whose
// form posts wa, wresult (a signed SAML 2.0 assertion for the realm in a WS-Trust response) and wctx back to wreply,
// else to wtrealm. The user is read from the file given at each sign-in: {"name", "email", "objectId", "roles": [..],
// "groups": [..]} (JSON), as name, e-mail address, object identifier, role and group claims; the name identifier is
// objectId, else email. /?wa=wsignout1.0[&wreply=..] (or wsignoutcleanup1.0) redirects to wreply, else says signed out.
// Usage: IdentityProvider <port, 0 = free one> <user.json>; prints "LISTENING <port>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Claims;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.IdentityModel.Tokens;
using Microsoft.IdentityModel.Tokens.Saml2;

if (args.Length < 2)
{
    Console.Error.WriteLine("Usage: IdentityProvider <port, 0 = free one> <user.json>");
    return 2;
}
var userFile = Path.GetFullPath(args[1]);

// a subject of its own each start: `cert-sync --user` makes the trust store the list it is given, and a certificate of
// the same subject as the one it replaces would get the same file name there and be removed with it
var certificate = SelfSignedCertificate.Make("CN=127.0.0.1, O=IdentityProvider stand-in, OU=" + Guid.NewGuid().ToString("N"));

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(args[0]), l => l.UseHttps(certificate)));
var app = builder.Build();

// the issuer is this server's own address, as the web app reaches it
string Issuer(HttpRequest request) => "https://" + request.Host + "/";

app.MapGet("/certificate", () => Results.Text(certificate.ExportCertificatePem(), "application/x-pem-file"));
app.MapGet("/metadata", (HttpContext ctx) => Results.Text(
    $@"<?xml version=""1.0"" encoding=""utf-8""?>
<EntityDescriptor ID=""_{Guid.NewGuid()}"" entityID=""{Issuer(ctx.Request)}"" xmlns=""urn:oasis:names:tc:SAML:2.0:metadata"">
  <RoleDescriptor xsi:type=""fed:SecurityTokenServiceType"" protocolSupportEnumeration=""http://docs.oasis-open.org/wsfed/federation/200706"" xmlns:xsi=""http://www.w3.org/2001/XMLSchema-instance"" xmlns:fed=""http://docs.oasis-open.org/wsfed/federation/200706"">
    <KeyDescriptor use=""signing"">
      <KeyInfo xmlns=""http://www.w3.org/2000/09/xmldsig#""><X509Data><X509Certificate>{Convert.ToBase64String(certificate.RawData)}</X509Certificate></X509Data></KeyInfo>
    </KeyDescriptor>
    <fed:PassiveRequestorEndpoint>
      <wsa:EndpointReference xmlns:wsa=""http://www.w3.org/2005/08/addressing""><wsa:Address>{Issuer(ctx.Request)}</wsa:Address></wsa:EndpointReference>
    </fed:PassiveRequestorEndpoint>
  </RoleDescriptor>
</EntityDescriptor>", "application/xml"));

app.MapMethods("/", new[] { "GET", "POST" }, async (HttpContext ctx) =>
{
    var values = new Dictionary<string, string>();
    foreach (var pair in ctx.Request.Query) values[pair.Key] = pair.Value.ToString();
    if (ctx.Request.HasFormContentType)
        foreach (var pair in await ctx.Request.ReadFormAsync()) values[pair.Key] = pair.Value.ToString();
    string Value(string key) => values.TryGetValue(key, out var v) && v.Length > 0 ? v : null;

    switch (Value("wa"))
    {
        case "wsignin1.0":
            var realm = Value("wtrealm");
            if (realm == null) return Results.BadRequest("wtrealm is required.");
            var user = JsonNode.Parse(File.ReadAllText(userFile)).AsObject();
            string Field(string name) => (string)user[name];
            var claims = new List<Claim>();
            void Add(string type, string value) { if (!string.IsNullOrEmpty(value)) claims.Add(new Claim(type, value)); }
            Add(ClaimTypes.NameIdentifier, Field("objectId") ?? Field("email"));
            Add(ClaimTypes.Name, Field("name"));
            Add(ClaimTypes.Email, Field("email"));
            Add("http://schemas.microsoft.com/identity/claims/objectidentifier", Field("objectId"));
            foreach (var role in user["roles"]?.AsArray() ?? new JsonArray()) Add(ClaimTypes.Role, (string)role);
            foreach (var group in user["groups"]?.AsArray() ?? new JsonArray()) Add("http://schemas.microsoft.com/ws/2008/06/identity/claims/groups", (string)group);

            var handler = new Saml2SecurityTokenHandler();
            var now = DateTime.UtcNow;
            var token = handler.CreateToken(new SecurityTokenDescriptor
            {
                Issuer = Issuer(ctx.Request),
                Audience = realm,
                Subject = new ClaimsIdentity(claims),
                IssuedAt = now,
                NotBefore = now.AddMinutes(-1),
                Expires = now.AddHours(1),
                SigningCredentials = new SigningCredentials(new X509SecurityKey(certificate), SecurityAlgorithms.RsaSha256Signature, SecurityAlgorithms.Sha256Digest),
            });
            var wresult = "<t:RequestSecurityTokenResponse xmlns:t=\"http://schemas.xmlsoap.org/ws/2005/02/trust\">"
                + "<t:RequestedSecurityToken>" + handler.WriteToken(token) + "</t:RequestedSecurityToken>"
                + "<t:TokenType>urn:oasis:names:tc:SAML:2.0:assertion</t:TokenType>"
                + "<t:RequestType>http://schemas.xmlsoap.org/ws/2005/02/trust/Issue</t:RequestType>"
                + "<t:KeyType>http://schemas.xmlsoap.org/ws/2005/05/identity/NoProofKey</t:KeyType>"
                + "</t:RequestSecurityTokenResponse>";
            string Hidden(string name, string value) => value == null ? "" : $"<input type=\"hidden\" name=\"{name}\" value=\"{WebUtility.HtmlEncode(value)}\" />";
            return Results.Content("<html><head><title>Working...</title></head><body onload=\"document.forms[0].submit()\">"
                + $"<form method=\"POST\" action=\"{WebUtility.HtmlEncode(Value("wreply") ?? realm)}\">"
                + Hidden("wa", "wsignin1.0") + Hidden("wresult", wresult) + Hidden("wctx", Value("wctx"))
                + "<noscript><input type=\"submit\" value=\"Continue\" /></noscript></form></body></html>", "text/html");
        case "wsignout1.0":
        case "wsignoutcleanup1.0":
            var wreply = Value("wreply");
            return wreply != null ? Results.Redirect(wreply) : Results.Content("<html><body>You are signed out.</body></html>", "text/html");
        default:
            return Results.BadRequest("wa must be wsignin1.0, wsignout1.0 or wsignoutcleanup1.0.");
    }
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();
return 0;
