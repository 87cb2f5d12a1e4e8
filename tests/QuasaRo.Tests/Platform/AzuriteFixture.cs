using System;
using System.Diagnostics;
using System.IO;
using QuasaRo.Core.Azure;
using Xunit;

namespace QuasaRo.Tests.Platform
{
    /// <summary>
    /// Starts Azurite's blob service (npm azurite, without its telemetry) on a free port of 127.0.0.1 with a fresh folder
    /// and points the storage account connection string (CUSTOMCONNSTR_AzureStorage) at it.
    /// azurite-blob comes from QUASARO_AZURITE or the PATH.
    /// </summary>
    public sealed class AzuriteFixture : IDisposable
    {
        const string DevAccountKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        readonly Process _process;
        readonly string _folder = Path.Combine(Path.GetTempPath(), "quasaro-azurite-" + Guid.NewGuid().ToString("N"));

        public AzuriteFixture()
        {
            Directory.CreateDirectory(_folder);
            var azurite = Environment.GetEnvironmentVariable("QUASARO_AZURITE");
            _process = Process.Start(new ProcessStartInfo(string.IsNullOrEmpty(azurite) ? "azurite-blob" : azurite,
                $"--blobHost 127.0.0.1 --blobPort 0 --location \"{_folder}\" --skipApiVersionCheck --loose --disableTelemetry --silent")
            {
                UseShellExecute = false, RedirectStandardOutput = true
            });
            string line;
            while ((line = _process.StandardOutput.ReadLine()) != null && !line.Contains("listens on http://")) { }
            if (line == null) throw new InvalidOperationException("Azurite did not start");
            var endpoint = line.Substring(line.IndexOf("http://", StringComparison.Ordinal)).Trim();
            Environment.SetEnvironmentVariable("CUSTOMCONNSTR_" + AzureStorageBlob.AzureStorageConnectionStringName,
                $"DefaultEndpointsProtocol=http;AccountName=devstoreaccount1;AccountKey={DevAccountKey};BlobEndpoint={endpoint}/devstoreaccount1;");
        }

        public void Dispose()
        {
            try { if (!_process.HasExited) _process.Kill(); _process.WaitForExit(5000); } catch (InvalidOperationException) { }
            try { Directory.Delete(_folder, true); } catch (IOException) { }
        }
    }

    [CollectionDefinition("Azurite")]
    public class AzuriteCollection : ICollectionFixture<AzuriteFixture>
    {
    }
}
