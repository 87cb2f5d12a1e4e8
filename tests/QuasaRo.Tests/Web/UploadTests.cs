using System;
using System.Data.SqlClient;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuasaRo.Tests.Video;
using QuasaRo.Vidispine.Common;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.Web
{
    /// <summary>
    /// An image uploaded through the UI's upload action is stored, delivered resized, found by the asset search, and
    /// takes agreements (with their history) and consent users (counted in the consent user's usage).
    /// </summary>
    [Collection("WebApp")]
    public class UploadTests
    {
        readonly WebAppFixture _app;

        public UploadTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void AnUploadedImageIsStoredDeliveredResizedFoundAndTakesAgreementsAndConsent()
        {
            using (var session = _app.SignIn())
            using (var api = _app.ApiClient())
            {
                // the image analyser and converter come with the setup (seed data); nothing is registered by hand
                var vault = Post(api, "vaultservice/Save", new { Vault = new { Name = "Uploads" }, Options = "Vault" });

                var upload = new MultipartFormDataContent();
                // System.Drawing's JPEG: JFIF density without units
                upload.Add(new ByteArrayContent(Jpeg(320, 240)) { Headers = { { "Content-Type", "image/jpeg" } } }, "file", "red.jpg");
                var uploaded = session.Send(HttpMethod.Post, $"upload/upload?vaultId={vault["Id"]}&fileName=red.jpg", upload);
                Assert.Equal(HttpStatusCode.OK, uploaded.StatusCode);

                // StoreMediaJob analyses and stores the upload; then a 100 px wide conversion (aspect kept) is delivered and the
                // original's media information carries its size
                _app.TriggerJob("StoreMediaJob");
                JToken item = null;
                for (var i = 0; i < 60 && (item == null || (string)item["MediaConversions"]?.FirstOrDefault()?["Url"] == null); i++)
                {
                    Thread.Sleep(2000);
                    item = Post(api, "mediaservice/Find", JObject.Parse("{'Filter':{'VaultId':[" + vault["Id"] + "],'MediaItemState':'All'},'Populate':{'MediaFormats':[{'$type':'QuasaRo.Common.Data.ImageFormat, QuasaRo.Common','Width':100},{'$type':'QuasaRo.Common.Data.OriginalFormat, QuasaRo.Common'}]}}"), false)?.FirstOrDefault();
                }
                Assert.Equal(new[] { 320, 240 }, new[] { (int)item["MediaConversions"][1]["Width"], (int)item["MediaConversions"][1]["Height"] });
                var url = (string)item["MediaConversions"][0]["Url"];
                Assert.Contains("media/", url);
                var media = session.Get(url.Substring(url.IndexOf("media/", StringComparison.Ordinal)));
                Assert.Equal(HttpStatusCode.OK, media.StatusCode);
                using (var image = Image.FromStream(new MemoryStream(media.Content.ReadAsByteArrayAsync().Result)))
                    Assert.Equal(new[] { 100, 75 }, new[] { image.Width, image.Height });

                var agreement = Post(api, "agreementservice/Save", new { AgreementIdentifier = "Photographer's release", LegalBasis = "Agreement" });
                var put = api.PutAsync($"apiv2/agreement/mediaitem/{item["Id"]}", JsonBody(new[] { (int)agreement["Id"] })).Result;
                Assert.Equal(HttpStatusCode.NoContent, put.StatusCode);
                var history = JToken.Parse(api.GetStringAsync($"apiv2/assets/agreementhistory/{item["Id"]}").Result);
                Assert.Contains((int)agreement["Id"] + "", history.ToString());

                var consent = Post(api, "consentagreement", new { Name = "Model consent" });
                var user = Post(api, "consentuser", new { FirstName = "Bo", LastName = "Ek", Email = "bo.ek@example.com" });
                var given = api.PutAsync($"apiv2/consentuseragreement/mediaitem/{item["Id"]}/{user["id"]}", JsonBody(new[] { new { ConsentAgreementId = (int)consent["id"], Selected = true } })).Result;
                Assert.Equal(HttpStatusCode.NoContent, given.StatusCode);
                Assert.Equal(1, (int)JToken.Parse(api.GetStringAsync($"apiv2/consentuser/{user["id"]}/usage").Result)["noOfMediaItems"]);

                // the search index gets the asset through the queued operations
                JToken found = null;
                for (var i = 0; i < 30 && !(found?["value"]?.Any() ?? false); i++)
                {
                    _app.TriggerJob("ProcessQueuedOperationsJob");
                    Thread.Sleep(2000);
                    found = JToken.Parse(api.GetStringAsync("apiv2/assets?search=red").Result);
                }
                Assert.Contains(found["value"], a => a.ToString().Contains("red.jpg"));
            }
        }

        /// <summary>
        /// A video on the video server (stubs/Vidispine with its storage, converter and information generator, as the README
        /// sets them up): StoreMediaJob stores the upload there, and its 100 px wide poster is delivered by the app, as is the
        /// poster of its HTML player (output type AutoNonAlpha), whose two sources lead to the server's files.
        /// </summary>
        [Fact]
        public void AnUploadedVideoOnTheVideoServerIsDeliveredAsAPoster()
        {
            var clip = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".mp4");
            Process.Start(new ProcessStartInfo("ffmpeg", $"-v error -f lavfi -i testsrc=size=160x120:rate=10 -t 3 -c:v mpeg4 \"{clip}\"") { UseShellExecute = false }).WaitForExit();
            using (var standIn = new VidispineStandIn())
            {
                var config = VidispineTests.Server(standIn);
                var server = new ApiHelper(config);
                // the storage type (above DiskStorage) with its settings, the converter (above the others) and the generator row,
                // which the app reads when it starts
                string storage, converter;
                using (var db = new SqlConnection(_app.DatabaseConnectionString))
                {
                    db.Open();
                    var insert = new SqlCommand("INSERT INTO MediaStorageTypes (Type, Priority, Settings) VALUES (@storage, 50, @settings); " +
                        "INSERT INTO MediaConverterTypes (Type, Priority) VALUES (@converter, 200); INSERT INTO TypeRegistrations ([Type], Configuration) VALUES (@generator, ''); " +
                        "SELECT MAX(MediaStorageTypeId) FROM MediaStorageTypes; SELECT MAX(MediaConverterTypeId) FROM MediaConverterTypes", db);
                    insert.Parameters.AddWithValue("@storage", "QuasaRo.Core.Vidispine.Storage.VidispineMediaStorage,QuasaRo.Core.Vidispine");
                    insert.Parameters.AddWithValue("@settings", config.ToJson());
                    insert.Parameters.AddWithValue("@converter", "QuasaRo.Core.Vidispine.VidispineConverter,QuasaRo.Core.Vidispine");
                    insert.Parameters.AddWithValue("@generator", "QuasaRo.Core.Vidispine.VidispineMediaInformationGenerator,QuasaRo.Core.Vidispine");
                    using (var ids = insert.ExecuteReader())
                    {
                        ids.Read(); storage = ids[0].ToString();
                        ids.NextResult(); ids.Read(); converter = ids[0].ToString();
                    }
                }
                _app.Restart();
                using (var session = _app.SignIn())
                using (var api = _app.ApiClient())
                {
                    var vault = Post(api, "vaultservice/Save", new { Vault = new { Name = "Video server" }, Options = "Vault" });
                    var upload = new MultipartFormDataContent();
                    upload.Add(new ByteArrayContent(File.ReadAllBytes(clip)) { Headers = { { "Content-Type", "video/mp4" } } }, "file", "clip.mp4");
                    Assert.Equal(HttpStatusCode.OK, session.Send(HttpMethod.Post, $"upload/upload?vaultId={vault["Id"]}&fileName=clip.mp4", upload).StatusCode);
                    File.Delete(clip);

                    // StoreMediaJob sends it to the server; the storage records the item id while the import job runs (a second)
                    _app.TriggerJob("StoreMediaJob");
                    for (var i = 0; i < 60 && !JObject.Parse(server.Get("job"))["job"].Any(j => (string)j["type"] == "RAW_IMPORT" && (string)j["status"] == "FINISHED"); i++)
                        Thread.Sleep(2000);
                    // the vault's item with its conversion to the given media format
                    Func<string, JToken> find = format => Post(api, "mediaservice/Find", JObject.Parse("{'Filter':{'VaultId':[" + vault["Id"] + "],'MediaItemState':'All'},'Populate':{'MediaFormats':[" + format + "]}}")).FirstOrDefault();
                    // the poster's media information is made from the original's, whose generator makes the player's renditions
                    JToken item = null;
                    for (var i = 0; i < 60 && (string)item?["MediaConversions"]?.FirstOrDefault()?["Url"] == null; i++)
                    {
                        Thread.Sleep(2000);
                        item = find("{'$type':'QuasaRo.Common.Data.ImageFormat, QuasaRo.Common','Width':100}");
                    }
                    // the server makes the poster from its transcoded item (503 meanwhile)
                    Func<string, Image> poster = url =>
                    {
                        HttpResponseMessage response = null;
                        for (var i = 0; i < 60 && (response = session.Get(url.Substring(url.IndexOf("media/", StringComparison.Ordinal)))).StatusCode == HttpStatusCode.ServiceUnavailable; i++)
                            Thread.Sleep(2000);
                        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                        return Image.FromStream(new MemoryStream(response.Content.ReadAsByteArrayAsync().Result));
                    };
                    using (var image = poster((string)item["MediaConversions"][0]["Url"]))
                        Assert.Equal(new[] { 100, 75 }, new[] { image.Width, image.Height });
                    // the player's own poster (a ThumbnailFormat of output type AutoNonAlpha) beside its two sources
                    var player = (string)find("{'$type':'QuasaRo.Common.Data.VideoFormat, QuasaRo.Common'}")["MediaConversions"][0]["Html"];
                    using (var image = poster(Regex.Match(player, "poster=\"([^\"]*)\"").Groups[1].Value))
                        Assert.Equal(new[] { 160, 120 }, new[] { image.Width, image.Height });
                    var sources = Regex.Matches(player, "<source src=\"/(media/[^\"]*)\"").Cast<Match>().Select(source => session.Get(source.Groups[1].Value).StatusCode).ToArray();
                    Assert.Equal(new[] { HttpStatusCode.Found, HttpStatusCode.Found }, sources);

                    api.PostAsync("apiv2/mediaservice/DeleteMediaItem", JsonBody((int)item["Id"])).Wait();
                    Found(session.PostForm("utility/mediastorage/delete/" + storage, null));
                    Found(session.PostForm("utility/mediaconverter/delete/" + converter, null));
                }
            }
        }

        static JToken Post(HttpClient api, string path, object body, bool check = true)
        {
            var response = api.PostAsync("apiv2/" + path, JsonBody(body)).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            if (check) Assert.True(response.IsSuccessStatusCode, path + " answered " + (int)response.StatusCode + ": " + text);
            return response.IsSuccessStatusCode ? JToken.Parse(text) : null;
        }

        static byte[] Jpeg(int width, int height)
        {
            using (var bitmap = new Bitmap(width, height))
            using (var stream = new MemoryStream())
            {
                using (var graphics = Graphics.FromImage(bitmap)) graphics.Clear(Color.Red);
                bitmap.Save(stream, ImageFormat.Jpeg);
                return stream.ToArray();
            }
        }
    }
}
