// Stands in for the Azure Computer Vision API on 127.0.0.1 (header Ocp-Apim-Subscription-Key):
// POST /vision/v3.0/analyze?visualFeatures=... and POST /vision/v2.0/areaOfInterest with body {"url": "..."}.
// It fetches the image (http(s) or file URL), reads format, size and grey scale from its header and answers from those.
// Usage: ComputerVision <port, 0 = free one>; prints "LISTENING <port>".
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

var http = new HttpClient();
var builder = WebApplication.CreateBuilder();
builder.Logging.ClearProviders();
builder.WebHost.UseUrls("http://127.0.0.1:" + (args.Length > 0 ? args[0] : "0"));
var app = builder.Build();

app.MapPost("/vision/v3.0/analyze", async (HttpContext ctx) =>
{
    var (image, error) = await ReadImage(ctx);
    if (error != null) return error;
    var features = ((string)ctx.Request.Query["visualFeatures"] ?? "Categories").Split(',').Select(f => f.Trim().ToLowerInvariant()).ToHashSet();
    var shape = image.Width > image.Height ? "landscape" : image.Width < image.Height ? "portrait" : "square";
    var size = Math.Max(image.Width, image.Height) >= 1000 ? "large" : "small";
    var tags = new[] { new { name = image.Format, confidence = 0.99 }, new { name = shape, confidence = 0.9 }, new { name = size, confidence = 0.4 } }.ToList();
    if (image.Grey) tags.Insert(1, new { name = "black and white", confidence = 0.95 });
    var result = new Dictionary<string, object> { ["requestId"] = Guid.NewGuid().ToString() };
    if (features.Contains("categories")) result["categories"] = new[] { new { name = "abstract_" + shape, score = 0.8 } };
    if (features.Contains("tags")) result["tags"] = tags;
    if (features.Contains("description"))
        result["description"] = new { tags = tags.Select(t => t.name), captions = new[] { new { text = $"a {size} {shape} {image.Format} image", confidence = 0.75 } } };
    if (features.Contains("color")) result["color"] = new { dominantColors = image.Grey ? new[] { "Grey" } : new string[0], isBWImg = image.Grey };
    if (features.Contains("imagetype")) result["imageType"] = new { clipArtType = image.Format == "gif" ? 1 : 0, inlineDrawingType = 0 };
    if (features.Contains("faces")) result["faces"] = new object[0];
    if (features.Contains("objects")) result["objects"] = new object[0];
    if (features.Contains("brands")) result["brands"] = new object[0];
    result["metadata"] = Metadata(image);
    return Results.Json(result);
});

app.MapPost("/vision/v2.0/areaOfInterest", async (HttpContext ctx) =>
{
    var (image, error) = await ReadImage(ctx);
    if (error != null) return error;
    // the largest centred square
    var side = Math.Min(image.Width, image.Height);
    return Results.Json(new
    {
        areaOfInterest = new { x = (image.Width - side) / 2, y = (image.Height - side) / 2, w = side, h = side },
        requestId = Guid.NewGuid().ToString(),
        metadata = Metadata(image)
    });
});

await app.StartAsync();
var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
Console.WriteLine("LISTENING " + new Uri(address).Port);
Console.Out.Flush();
await app.WaitForShutdownAsync();

static object Metadata(ImageInfo image) => new { width = image.Width, height = image.Height, format = image.Format.ToUpperInvariant() };

static IResult Error(int status, string code, string message) =>
    Results.Json(new { code, requestId = Guid.NewGuid().ToString(), message }, statusCode: status);

async Task<(ImageInfo, IResult)> ReadImage(HttpContext ctx)
{
    if (string.IsNullOrEmpty(ctx.Request.Headers["Ocp-Apim-Subscription-Key"]))
        return (null, Error(401, "401", "Access denied due to missing subscription key."));
    string url;
    try { url = JsonDocument.Parse(await new StreamReader(ctx.Request.Body).ReadToEndAsync()).RootElement.GetProperty("url").GetString(); }
    catch (Exception) { return (null, Error(400, "InvalidImageUrl", "Image URL is badly formatted.")); }
    byte[] bytes;
    try
    {
        var uri = new Uri(url);
        bytes = uri.IsFile ? await File.ReadAllBytesAsync(uri.LocalPath) : await http.GetByteArrayAsync(uri);
    }
    catch (Exception) { return (null, Error(400, "InvalidImageUrl", "Failed to download image from the specified URL.")); }
    var image = ImageInfo.Read(bytes);
    return image == null ? (null, Error(400, "InvalidImageFormat", "Input data is not a valid image.")) : (image, null);
}

record ImageInfo(string Format, int Width, int Height, bool Grey)
{
    public static ImageInfo Read(byte[] b)
    {
        if (b.Length > 25 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            return new ImageInfo("png", BigEndian(b, 16, 4), BigEndian(b, 20, 4), b[25] == 0 || b[25] == 4);
        if (b.Length > 10 && b[0] == 'G' && b[1] == 'I' && b[2] == 'F')
            return new ImageInfo("gif", b[6] | b[7] << 8, b[8] | b[9] << 8, false);
        if (b.Length > 26 && b[0] == 'B' && b[1] == 'M')
            return new ImageInfo("bmp", BitConverter.ToInt32(b, 18), Math.Abs(BitConverter.ToInt32(b, 22)), false);
        if (b.Length > 4 && b[0] == 0xFF && b[1] == 0xD8)
        {
            // walk the JPEG segments up to the first start-of-frame marker
            for (var i = 2; i + 9 < b.Length && b[i] == 0xFF;)
            {
                var marker = b[i + 1];
                if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    return new ImageInfo("jpeg", BigEndian(b, i + 7, 2), BigEndian(b, i + 5, 2), b[i + 9] == 1);
                i += 2 + BigEndian(b, i + 2, 2);
            }
        }
        return null;
    }

    static int BigEndian(byte[] b, int offset, int length)
    {
        var value = 0;
        for (var i = 0; i < length; i++) value = value << 8 | b[offset + i];
        return value;
    }
}
