using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.Web
{
    [Collection("WebApp")]
    public class SetupTests
    {
        readonly WebAppFixture _app;

        public SetupTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void SetupOnAnEmptyDatabaseOpensTheSiteAndClosesTheWizard()
        {
            using (var session = _app.NewSession())
            {
                var root = session.Get("");
                Assert.Equal(HttpStatusCode.Found, root.StatusCode);
                Assert.NotEqual(HttpStatusCode.OK, session.Get("setup").StatusCode);
            }
        }

        /// <summary>
        /// The wizard saved web.config (ConfigureObjectCacheStep): the run folder still holds every app setting 021's
        /// web.config has, and after the app's restart an uploaded MP4 gets its video metadata from ffprobe
        /// (FfProbeAnalyser at iv:ffProbePath), with no ffprobe error in the app log.
        /// </summary>
        [Fact]
        public void SettingsSurviveTheWizardAndAfterARestartAnUploadedVideoIsProbed()
        {
            var settings = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = Path.Combine(_app.RunDir, "web.config") }, ConfigurationUserLevel.None).AppSettings.Settings;
            foreach (var add in XDocument.Load(Path.Combine(WebAppFixture.FindRepository(), "021_QuasaRoUIMvc", "web.config")).Root.Element("appSettings").Elements("add"))
                // (./build.sh web makes iv:ghostScriptPath's stubs/Ghostscript absolute)
                Assert.EndsWith((string)add.Attribute("value"), settings[(string)add.Attribute("key")]?.Value);

            var log = Path.Combine(_app.RunDir, "App_Data", "logs", "QuasaRo.UI.Mvc.log");
            _app.Restart();
            var clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=64x48:rate=10 -t 2 -c:v mpeg4 \"{clip}\"") { UseShellExecute = false }).WaitForExit();
            using (var session = _app.SignIn())
            using (var api = _app.ApiClient())
            {
                var vault = JToken.Parse(api.PostAsync("apiv2/vaultservice/Save", JsonBody(new { Vault = new { Name = "Videos" }, Options = "Vault" })).Result.Content.ReadAsStringAsync().Result);
                var upload = new MultipartFormDataContent();
                upload.Add(new ByteArrayContent(File.ReadAllBytes(clip)) { Headers = { { "Content-Type", "video/mp4" } } }, "file", "clip.mp4");
                Assert.Equal(HttpStatusCode.OK, session.Send(HttpMethod.Post, $"upload/upload?vaultId={vault["Id"]}&fileName=clip.mp4", upload).StatusCode);
                File.Delete(clip);

                // StoreMediaJob analyses and stores the upload
                _app.TriggerJob("StoreMediaJob");
                JToken item = null;
                for (var i = 0; i < 60 && item?["Metadata"]?.Any(m => (string)m["Name"] == "Duration") != true; i++)
                {
                    Thread.Sleep(2000);
                    var found = api.PostAsync("apiv2/mediaservice/Find", JsonBody(JObject.Parse("{'Filter':{'VaultId':[" + vault["Id"] + "],'MediaItemState':'All'},'Populate':{'Metadata':[{'Filter':{'MetadataDefinitionType':'System'}}]}}"))).Result;
                    item = JToken.Parse(found.Content.ReadAsStringAsync().Result).FirstOrDefault();
                }
                // the video leaves the other tests' organize page (no converter gives it media information)
                if (item != null) api.PostAsync("apiv2/mediaservice/DeleteMediaItem", JsonBody((int)item["Id"])).Wait();
                var metadata = item?["Metadata"];
                Func<string, JToken> value = name => metadata?.FirstOrDefault(m => (string)m["Name"] == name)?["Value"];
                Assert.InRange((double?)value("Duration") ?? 0, 1.9, 2.2);
                Assert.Equal(64, (int?)value("ImageWidth"));
                Assert.Equal(48, (int?)value("ImageHeight"));
            }
            Assert.DoesNotContain("Failed to setup ffprobe", File.ReadAllText(log));
        }
    }
}
