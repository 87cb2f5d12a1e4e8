// Stands in for the data-exchange hub's SOAP AdminService (namespace http://www.valnomex.se/dataexchange/v1/) on
// 127.0.0.1. The plug-ins bind it with BasicHttpsBinding, so it answers SOAP 1.1 over HTTPS with a self-signed
// certificate made at start (subject "CN=127.0.0.1, O=DataExchangeHub stand-in"; GET /certificate gives it as PEM, to trust).
// It keeps what it is sent: instances made by CreateNewInstance, their configuration JSON set by UpdateInstance
// (JsonConfiguration replaces it, InstanceSettings replaces the named properties of its "quasaroSettings");
// GetConfigurationJson answers from them. GetAccessTicket hands a ticket to any Basic credentials (HTTP or SOAP
// "Authorization" header). Other operations get a SOAP fault. Every call is kept; GET /calls lists them.
// Usage: DataExchangeHub <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

XNamespace soap = "http://schemas.xmlsoap.org/soap/envelope/";
XNamespace ns = "http://www.valnomex.se/dataexchange/v1/";
var instances = new Dictionary<string, (string Description, string Configuration)>();
var tickets = new Dictionary<string, string>();
var calls = new JsonArray();

var certificate = SelfSignedCertificate.Make("CN=127.0.0.1, O=DataExchangeHub stand-in");

var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(k => k.Listen(IPAddress.Loopback, args.Length > 0 ? int.Parse(args[0]) : 0, l => l.UseHttps(certificate)));
var app = builder.Build();

app.MapGet("/certificate", () => Results.Text(certificate.ExportCertificatePem(), "application/x-pem-file"));
app.MapGet("/calls", () => { lock (calls) return Results.Text(calls.ToJsonString(), "application/json"); });
app.MapPost("/{**path}", async (HttpContext ctx) =>
{
    XElement operation;
    try { operation = XDocument.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()).Root?.Element(soap + "Body")?.Elements().FirstOrDefault(); }
    catch (System.Xml.XmlException) { operation = null; }
    if (operation == null) return Fault("No SOAP 1.1 envelope with a body.");
    string Field(string name) => operation.Element(ns + name)?.Value;
    var authorization = ctx.Request.Headers.Authorization.ToString();
    if (string.IsNullOrEmpty(authorization))
        authorization = operation.Document.Root.Element(soap + "Header")?.Element(ns + "Authorization")?.Value;
    var name = operation.Name.LocalName;
    lock (calls)
    {
        calls.Add(new JsonObject { ["operation"] = name, ["path"] = ctx.Request.Path.Value, ["authorization"] = authorization, ["fields"] = new JsonObject(operation.Elements().Select(e => KeyValuePair.Create(e.Name.LocalName, (JsonNode)e.Value))) });
        switch (name)
        {
            case "GetAccessTicket":
                if (authorization == null || !authorization.StartsWith("Basic ")) return Fault("Basic credentials are required.");
                var ticket = Guid.NewGuid().ToString("N");
                tickets[ticket] = Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':')[0];
                return Reply(name, ticket);
            case "CreateNewInstance":
                var identifier = Guid.NewGuid().ToString("N");
                instances[identifier] = (Field("description"), "{}");
                return Reply(name, identifier);
            case "UpdateInstance":
                if (!instances.TryGetValue(Field("identifier") ?? "", out var updated)) return Fault("Unknown instance.");
                var data = Field("data");
                if (Field("dataType") == "InstanceSettings")
                {
                    var configuration = JsonNode.Parse(updated.Configuration).AsObject();
                    if (configuration["quasaroSettings"] is not JsonObject settings) configuration["quasaroSettings"] = settings = new JsonObject();
                    foreach (var property in JsonNode.Parse(data).AsObject().ToList()) settings[property.Key] = property.Value?.DeepClone();
                    data = configuration.ToJsonString();
                }
                instances[Field("identifier")] = (updated.Description, data);
                return Reply(name, "OK");
            case "GetConfigurationJson":
                return instances.TryGetValue(Field("identifier") ?? "", out var instance) ? Reply(name, instance.Configuration) : Fault("Unknown instance.");
            default:
                return Fault("Operation " + name + " is not served by this stand-in.");
        }
    }
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();

IResult Reply(string operation, string result) =>
    Results.Text(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body",
        new XElement(ns + (operation + "Response"), new XElement(ns + (operation + "Result"), result))))).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8");

IResult Fault(string message) =>
    Results.Text(new XDocument(new XElement(soap + "Envelope", new XAttribute(XNamespace.Xmlns + "s", soap), new XElement(soap + "Body",
        new XElement(soap + "Fault", new XElement("faultcode", "s:Client"), new XElement("faultstring", message))))).ToString(SaveOptions.DisableFormatting), "text/xml; charset=utf-8", statusCode: 500);
