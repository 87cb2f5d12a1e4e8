using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Tests.Web;
using Xunit;

namespace QuasaRo.Tests.Client
{
    [Collection("WebApp")]
    public class SdkExampleTests
    {
        readonly WebAppFixture _app;

        public SdkExampleTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void ExampleStoresAFileInAVaultAndQueriesItBackResized()
        {
            var file = Path.Combine(Path.GetTempPath(), "sdk-" + Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new Bitmap(640, 480)) bitmap.Save(file, ImageFormat.Png);
            var output = new StringWriter();
            // the web app's StoreMediaJob stores the upload; it is run as its job monitor runs it, not in 10 minutes
            var run = Task.Run(() => SdkExample.Program.Run(_app.BaseUrl + "apiv2/", WebAppFixture.ClientId, WebAppFixture.ClientSecret, file, "SDK example", output));
            while (!run.Wait(5000)) _app.TriggerJob(StoreMediaJob.JobId);
            File.Delete(file);

            var item = run.Result;
            Assert.Equal(Path.GetFileName(file), item.Name);
            var text = output.ToString();
            Assert.Contains($"Found '{item.Name}' (id {item.Id}, vault {item.VaultId}", text);
            var resized = System.Text.RegularExpressions.Regex.Match(text, @"Resized to (\d+)x(\d+): (\S+)");
            Assert.True(resized.Success, text);
            Assert.InRange(int.Parse(resized.Groups[1].Value), 1, 200);
            Assert.InRange(int.Parse(resized.Groups[2].Value), 1, 150);
            Assert.Contains("/media/", resized.Groups[3].Value);
        }
    }
}
