using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Net;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Web;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using QuasaRo.Client;
using QuasaRo.Client.Extensions.DependencyInjection;
using QuasaRo.Client.Query;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace SdkExample
{
    /// <summary>
    /// Uses the client SDK the way an outside program does:
    ///   SdkExample &lt;api url&gt; &lt;client identity&gt; &lt;client password&gt; &lt;file&gt; [vault name]
    /// gets a token with client credentials, uploads the file into the vault (made when missing)
    /// and queries the new media item back with Where/Include and a resized image of it.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length < 4)
            {
                Console.Error.WriteLine("Usage: SdkExample <api url> <client identity> <client password> <file> [vault name]");
                return 2;
            }
            // a web app on a self-signed certificate (./build.sh web): trust that one certificate
            var trust = Environment.GetEnvironmentVariable("QUASARO_TRUST_CERT");
            if (!string.IsNullOrEmpty(trust))
            {
                var trusted = new X509Certificate2(trust).GetCertHashString();
                ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                    errors == SslPolicyErrors.None || certificate.GetCertHashString() == trusted;
            }
            Run(args[0], args[1], args[2], args[3], args.Length > 4 ? args[4] : "SDK example", Console.Out);
            return 0;
        }

        public static MediaItem Run(string apiUrl, string identity, string password, string file, string vaultName, TextWriter output)
        {
            // the "QuasaRo:Client" configuration section, as an appsettings.json would hold it
            var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string>
            {
                ["QuasaRo:Client:ApiUrl"] = apiUrl.TrimEnd('/') + "/",
                ["QuasaRo:Client:SdkUser:Username"] = identity,
                ["QuasaRo:Client:SdkUser:Password"] = password,
            }).Build();
            var services = new ServiceCollection().AddSingleton<IConfiguration>(configuration).AddQuasaRoClient().BuildServiceProvider();
            // the SDK client asks {api}oauth/token for a token with grant_type=client_credentials
            var client = services.GetRequiredService<IClientFactory>().GetSdkClient();

            var vault = client.Query<Vault>().ToList().FirstOrDefault(v => v.Name == vaultName)
                        ?? client.CreateChannel<IVaultService>().Save(new Vault { Name = vaultName }, VaultServiceSaveOptions.Vault);

            string uploadId;
            using (var stream = File.OpenRead(file))
                uploadId = client.CreateChannel<IUploadService>().UploadFileContent(stream, null);
            var stored = client.CreateChannel<IMediaContentService>()
                .StoreContentInVault(uploadId, Path.GetFileName(file), MimeMapping.GetMimeMapping(file), vault.Id);
            output.WriteLine($"Stored '{stored.Name}' as media item {stored.Id} in vault '{vault.Name}' ({vault.Id})");

            // the query layer takes values, not members of other items (x.Id == stored.Id reads as member == member)
            int id = stored.Id, vaultId = vault.Id;
            var item = client.Query<MediaItem>()
                .Where(x => x.Id == id && x.VaultId == vaultId)
                .Include(x => x.Metadata)
                .Include(x => x.Categories)
                .SingleOrDefault();
            output.WriteLine($"Found '{item.Name}' (id {item.Id}, vault {item.VaultId}, added {item.DateAdded:u} by {item.AddedBy}), " +
                             $"{item.Metadata?.Count ?? 0} metadata, {item.Categories?.Count ?? 0} categories");

            // the web app stores an upload in its media storage with its StoreMediaJob (every 10 minutes, or when run
            // from its job monitor); until then the item has no image to resize
            Image image;
            for (var waited = 0; ; waited += 5)
            {
                try
                {
                    image = client.Query<Image>().Where(x => x.Id == id).Resize(200, 150).IgnoreClientCache().Single();
                    break;
                }
                catch (QuasaRoClientException) when (waited < 900)
                {
                    if (waited == 0) output.WriteLine("Waiting until the web app has stored the file...");
                    Thread.Sleep(5000);
                }
            }
            output.WriteLine($"Resized to {image.Width}x{image.Height}: {image.Url}");
            return item;
        }
    }
}
