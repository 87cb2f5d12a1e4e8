using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using QuasaRo.Vidispine.Common;
using QuasaRo.Vidispine.Common.Configuration;
using QuasaRo.Vidispine.Common.Data;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.Web
{
    /// <summary>
    /// The admin areas' jobs (Areas/Setup, Utility, Consent, Hosting, Vidispine views) the browser's way: each test
    /// requests the pages, posts their forms (or sends what their scripts send) and checks what the next page shows.
    /// </summary>
    [Collection("WebApp")]
    public class ViewsAdminTests
    {
        readonly WebAppFixture _app;

        public ViewsAdminTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void SetupWizardRefusesAnAdministratorWithoutEmailOrMatchingPasswords()
        {
            using (var session = _app.SignIn())
            {
                var response = session.PostForm("setup/install/index/configureformsadminuserstep",
                    Values("Username", "second", "Email", "", "Password", "a-pass-1", "RepeatPassword", "other"));
                var page = Ok(response);
                Assert.Contains("Email is required", page);
                Assert.Contains("Passwords do not match", page);
            }
        }

        [Fact]
        public void UsersRolesAndClientIdentitiesAreCreatedEditedAndDeleted()
        {
            using (var session = _app.SignIn())
            {
                var role = "Role" + Suffix();
                Found(session.PostForm("utility/role/create", Values("Role.Name", role)));
                Assert.Contains("<td>" + role + "</td><td>" + role + "</td>", Page(session, "utility/role"));
                var user = "user" + Suffix();
                var edit = Found(session.PostForm("utility/user/create", Values("Username", user, "Email", user + "@example.com", "Password", "User-pass-1", "RepeatPassword", "User-pass-1")));
                Assert.Matches("value=\"" + role + "\"[^>]*/> " + role + "</label>", Page(session, edit));
                Found(session.PostForm(edit, Values("User.Email", user + "@example.org", "User.RoleIds", role)));
                var users = Page(session, "utility/user");
                Assert.Contains(user + "@example.org", users);
                Assert.Matches("<td>" + user + "</td>(.|\\n)*?<td>" + role + "</td>", users);
                var id = edit.Substring(edit.LastIndexOf('/') + 1);
                Found(session.PostForm("utility/user/delete/" + id, null));
                Assert.DoesNotContain(user + "@example.org", Page(session, "utility/user"));
                Found(session.PostForm("utility/role/delete/" + role, null));
                Assert.DoesNotContain(role, Page(session, "utility/role"));

                var client = "client" + Suffix();
                Found(session.PostForm("utility/clientidentity/create", Values("Id", client, "Secret", "Client-secret-1", "ApplicationName", "Test app", "IsGlobalAdmin", "true")));
                Found(session.PostForm("utility/clientidentity/edit/" + client, Values("ApplicationName", "Renamed app")));
                var clients = Page(session, "utility/clientidentity");
                Assert.Contains("Renamed app", clients);
                // the edit form, saved as shown, keeps the client a global administrator
                Assert.Contains("<td>True</td>", Regex.Match(clients, "<tr id=\"client-" + client + "\">.*?</tr>", RegexOptions.Singleline).Value);
                var test = Ok(session.PostForm("utility/clientidentity/testpassword/" + client, Values("Secret", "Client-secret-1")));
                Assert.Contains("Password validated successfully", test);
                Found(session.PostForm("utility/clientidentity/delete/" + client, null));
                Assert.DoesNotContain(client, Page(session, "utility/clientidentity"));
            }
        }

        [Fact]
        public void MediaStorageIsRegisteredGivenAPriorityAndUnregistered()
        {
            const string type = "QuasaRo.Core.Storage.FolderStorage.FolderStorage,QuasaRo.Core.Storage";
            using (var session = _app.SignIn())
            {
                var refused = Ok(session.PostForm("utility/mediastorage/add", Values("Type", "No.Such.Storage,Nowhere", "Priority", "1")));
                Assert.Contains("field-validation-error", refused);
                Found(session.PostForm("utility/mediastorage/add", Values("Type", type, "Priority", "3")));
                var list = Page(session, "utility/mediastorage");
                var row = Regex.Match(list, "name=\"(RegisteredStorageTypes\\[\\d+\\])\\.Type\" type=\"hidden\" value=\"" + Regex.Escape(type) + "\"").Groups[1].Value;
                var id = Regex.Match(list, "name=\"" + Regex.Escape(row) + "\\.MediaStorageTypeId\" type=\"hidden\" value=\"(\\d+)\"").Groups[1].Value;
                Found(session.PostForm("utility/mediastorage", Values(row + ".Priority", "44")));
                Assert.Matches("id=\"storage-" + id + "\"(.|\\n)*?value=\"44\"", Page(session, "utility/mediastorage"));
                Found(session.PostForm("utility/mediastorage/delete/" + id, null));
                Assert.DoesNotContain("id=\"storage-" + id + "\"", Page(session, "utility/mediastorage"));
            }
        }

        [Fact]
        public void ConvertersAndInformationGeneratorsAreListed()
        {
            using (var session = _app.SignIn())
            {
                Assert.Contains("DefaultIconConverter", Page(session, "utility/mediaconverter"));
                Assert.Contains("id=\"generators\"", Page(session, "utility/mediainformationgenerator"));
                var regenerate = Page(session, "utility/mediaconverter");
                var form = regenerate.Substring(regenerate.LastIndexOf("<form", StringComparison.Ordinal));
                var refused = Ok(session.Send(HttpMethod.Post, "utility/mediaconverter/regeneratecontentformediaitem", WebSession.FormOf(form, Values("id", ""))));
                Assert.Contains("You must supply an id", refused);
            }
        }

        [Fact]
        public void TestBatchJobRunsAndIsFollowed()
        {
            using (var session = _app.SignIn())
            {
                Assert.Equal(HttpStatusCode.Found, session.Get("utility/batchjob/queuetestjob").StatusCode);
                var status = "";
                for (var i = 0; i < 30 && !status.Contains("TestBatchJob"); i++, Thread.Sleep(1000))
                    status = Page(session, "utility/batchjob/jobstatus");
                Assert.Contains("TestBatchJob", status);
                Assert.Contains("TestBatchJob", Page(session, "utility/batchjob?t=" + Suffix()));
            }
        }

        [Fact]
        public void SettingsCacheMetadataSymbolsAndCognitiveServicesAreSaved()
        {
            using (var session = _app.SignIn())
            {
                Found(session.PostForm("utility/settings", Values("TrashcanDeleteThreshold", "321", "ApplicationInsights.ConnectionString", "InstrumentationKey=00000000-0000-0000-0000-000000000000")));
                Assert.Contains("value=\"321\"", Page(session, "utility/settings"));
                Assert.Contains("field-validation-error", Ok(session.PostForm("utility/settings", Values("TrashcanDeleteThreshold", "0"))));

                Found(session.PostForm("utility/cache", Values("CacheStatisticsEnabled", "true", "save", "save")));
                Assert.Contains("id=\"cache-statistics\"", Page(session, "utility/cache"));
                Found(session.PostForm("utility/cache", Values("clearCache", "clearCache")));

                // the last row of the symbols page is the empty one that adds a symbol
                var row = Regex.Matches(Page(session, "utility/metadatasymbol"), "name=\"(metadataSymbols\\[\\d+\\])\\.MetadataSymbolKey\"");
                var add = row[row.Count - 1].Groups[1].Value;
                Found(session.PostForm("utility/metadatasymbol", Values(add + ".MetadataSymbolKey", "flag", add + ".MetadataSymbolDescriptions[0].Name", "Flagged"), "utility/metadatasymbol/save"));
                Assert.Contains("value=\"Flagged\"", Page(session, "utility/metadatasymbol"));

                Ok(session.PostForm("utility/cognitiveservices", Values("ImageAnalyzerMinConfidence", "42")));
                Assert.Contains("value=\"42\"", Page(session, "utility/cognitiveservices"));
            }
        }

        [Fact]
        public void LicencePageShowsTheRefusalAndDatabasePagesTheSchema()
        {
            using (var session = _app.SignIn())
            {
                Assert.Contains("id=\"license-none\"", Page(session, "utility/license"));
                Assert.Matches("id=\"schema-version\">[1-9]", Page(session, "utility/dbmaintenance"));
                Assert.Contains("CREATE TABLE", Page(session, "utility/util/rendersql"), StringComparison.OrdinalIgnoreCase);
            }
        }

        [Fact]
        public void TrashCanRestoresAVaultAndIsEmptiedOfAMediaItem()
        {
            using (var session = _app.SignIn())
            {
                var name = "Trash vault " + Suffix();
                var id = (int)Json(session.Send(HttpMethod.Post, "vault/save", WebSession.FormOf(Page(session, "vault"), Values("Vault.Name", name))))["Id"];
                var api = _app.ApiClient();
                var upload = new MultipartFormDataContent { { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAEUlEQVR4nGM4ISeHFTEMpAQAaYgwwWSFouIAAAAASUVORK5CYII=")), "file", "trashed.png" } };
                Ok(session.Send(HttpMethod.Post, "upload/upload?vaultId=" + id + "&fileName=trashed.png", upload));
                var found = api.PostAsync("apiv2/mediaservice/Find", new StringContent("{'Filter':{'VaultId':[" + id + "],'MediaItemState':'All'}}", Encoding.UTF8, "application/json")).Result;
                var item = (int)JArray.Parse(WebSession.Text(found))[0]["Id"];
                Sent(api.PostAsync("apiv2/vaultservice/Delete", JsonBody(id)).Result);
                var trash = Page(session, "utility/trashcan/vaults");
                Assert.Contains(name, trash);
                // what the pages' Restore and Empty buttons send: the id as JSON with the layout's anti-forgery header
                var token = Regex.Match(trash, "name=\"__ApiRequestVerificationToken\" content=\"([^\"]*)\"").Groups[1].Value;
                Sent(Script(session, token, "apiv2/vaultservice/UndeleteVault", id));
                Assert.DoesNotContain(name, Page(session, "utility/trashcan/vaults"));

                Sent(api.PostAsync("apiv2/mediaservice/DeleteMediaItem", JsonBody(item)).Result);
                Assert.Contains("trashed.png", Page(session, "utility/trashcan/mediaitems"));
                Sent(Script(session, token, "apiv2/mediaservice/QueueForCleanup", item));
                _app.TriggerJob("CleanUpJob");
                var items = "trashed.png";
                for (var i = 0; i < 30 && items.Contains("trashed.png"); i++, Thread.Sleep(1000))
                    items = Page(session, "utility/trashcan/mediaitems");
                Assert.DoesNotContain("trashed.png", items);
            }
        }

        static HttpResponseMessage Script(WebSession session, string token, string path, int id) =>
            session.Client.SendAsync(new HttpRequestMessage(HttpMethod.Post, path) { Content = JsonBody(id), Headers = { { "__ApiRequestVerificationToken", token } } }).Result;

        [Fact]
        public void GenerateContentAsksForConfirmationAndStartsTheJob()
        {
            using (var session = _app.SignIn())
            {
                // the page asks for the running job before any has started
                Ok(session.Send(HttpMethod.Post, "utility/generatecontent/getrunningjob", null));
                var id = (int)Json(session.Send(HttpMethod.Post, "vault/save", WebSession.FormOf(Page(session, "vault"), Values("Vault.Name", "Generated " + Suffix()))))["Id"];
                var confirm = Ok(session.PostForm("utility/generatecontent/duplicatecontent", Values("SelectedVaultId", id.ToString(), "TargetCountInSelectedVault", "2")));
                Assert.Contains("id=\"duplicate-confirm\"", confirm);
                var started = session.Send(HttpMethod.Post, "utility/generatecontent/duplicatecontent", WebSession.FormOf(confirm, null));
                Assert.Equal(HttpStatusCode.Found, started.StatusCode);
                // the batch job page is output-cached for 3 s (per query string)
                Assert.Contains("DuplicateContentInVaultBatchJob", Page(session, "utility/batchjob?t=" + Suffix()));
            }
        }

        [Fact]
        public void SearchEngineReindexIsQueuedAndANewIndexBuilt()
        {
            using (var session = _app.SignIn())
            {
                var page = Page(session, "utility/searchengine");
                Assert.Contains("id=\"search-enabled\">True<", page);
                var index = Regex.Match(page, "QueueReindex\\?indexId=(\\d+)").Groups[1].Value;
                Found(session.Get("utility/searchengine/queuereindex?indexId=" + index));
                Assert.Matches("<td>AllAssets</td><td>1000</td><td>[^<]*</td><td>[^<]*&quot;id&quot;:" + index + ",", Page(session, "utility/queuedoperation"));
                // a new index is made, filled by the queue (processed now) and listed beside the others
                Found(session.Get("utility/searchengine/buildnewindex"));
                Assert.Equal(2, Regex.Matches(Page(session, "utility/searchengine"), "class=\"index-status\"").Count);
            }
        }

        [Fact]
        public void LogStreamIsTurnedOnAndShowsTheEntriesThatFollow()
        {
            using (var session = _app.SignIn())
            {
                // the settings cookie's path is /Utility/LogStream (cookie paths match case-sensitively), as the menu links it
                Found(session.PostForm("Utility/LogStream", Values("Enabled", "true", "save", "save")));
                var page = Page(session, "Utility/LogStream");
                Assert.Matches("checked=\"checked\"[^>]*id=\"Enabled\"", page);
                var logger = Values("LoggerId", Regex.Match(page, "name=\"LoggerId\" type=\"hidden\" value=\"([^\"]*)\"").Groups[1].Value);
                Ok(session.Send(HttpMethod.Post, "Utility/LogStream/GetLogEvents", new FormUrlEncodedContent(logger)));
                Assert.Contains("Logging message on level Warning", Ok(session.Send(HttpMethod.Post, "utility/log/Warning", null)));
                Assert.Contains("Logging message on level Information", Ok(session.Get("utility/log/Information")));
                var events = Ok(session.Send(HttpMethod.Post, "Utility/LogStream/GetLogEvents", new FormUrlEncodedContent(logger)));
                Assert.Contains("Logging message on level Warning", events);
            }
        }

        [Fact]
        public void InvitedConsentUserSignsInByTheMailedLinkAndAnswersTheAgreement()
        {
            var api = _app.ApiClient();
            var email = "ann" + Suffix() + "@example.com";
            var agreement = (int)Json(api.PostAsync("apiv2/consentagreement", JsonBody(new { Name = "Photo consent " + email })).Result)["id"];
            var user = ConsentUser(api, email);
            // linking the user locks the agreement (its text can no longer be edited) and has ConsentUserEmailJob send an
            // invite; the invite sent after that one carries the user's token
            Sent(api.PutAsync($"apiv2/consentuseragreement/{user}/{agreement}", JsonBody(new { })).Result);
            Mails(email, 1);
            Sent(api.PostAsync($"apiv2/consentuser/{user}/sendinvite", null).Result);
            Mails(email, 2);
            using (var session = _app.NewSession())
            {
                Assert.Equal("/consent", session.Get(MailedLink(email)).Headers.Location.OriginalString);
                var agreements = Page(session, "consent");
                Assert.Contains("Photo consent " + email, agreements);
                Assert.Contains("class=\"consent-form\"", agreements);
                Found(session.Send(HttpMethod.Post, "consent/default/consentagreement", WebSession.FormOf(agreements, Values("Status", "Disagreed"))));
                Assert.Matches("id=\"consent-agreement-" + agreement + "\"(.|\\n)*?<td>Disagreed</td>", Page(session, "consent"));
            }
            var answered = JArray.Parse(api.GetStringAsync($"apiv2/consentuseragreement/consentuser/{user}").Result);
            Assert.Equal(2, (int)answered.Single(a => (int)a["consentAgreementId"] == agreement)["status"]);
        }

        [Fact]
        public void ConsentUserAsksForANewLinkPastTheCaptcha()
        {
            var email = "bo" + Suffix() + "@example.com";
            ConsentUser(_app.ApiClient(), email);
            using (var session = _app.NewSession())
            {
                var form = Page(session, "consent/authenticate/requestlink");
                Assert.Contains("src=\"" + _app.CaptchaUrl + "api.js\"", form);
                // what the widget script (api.js) does when its box is ticked: a token for the page's site key
                string token;
                using (var client = new WebClient())
                    token = client.UploadString(_app.CaptchaUrl + "api/token?k=" + Regex.Match(form, "data-sitekey=\"([^\"]*)\"").Groups[1].Value, "");
                var answer = WebSession.FormOf(form, Values("Email", email, "g-recaptcha-response", token));
                Assert.Contains("id=\"request-link-result\"", Ok(session.Send(HttpMethod.Post, "consent/authenticate/requestlink", answer)));
                Assert.Equal("/consent", session.Get(MailedLink(email)).Headers.Location.OriginalString);
                // a token is good for one answer only
                Assert.Contains("Invalid captcha", Ok(session.Send(HttpMethod.Post, "consent/authenticate/requestlink", WebSession.FormOf(form, Values("Email", email, "g-recaptcha-response", token)))));
            }
        }

        /// <summary>A consent user made through the REST API, with the public site URL (Hosting page) its mailed links start with.</summary>
        int ConsentUser(HttpClient api, string email)
        {
            Sent(api.PostAsync("apiv2/hosting/instance/settings", JsonBody(new { publicSiteUrl = _app.BaseUrl.ToString() })).Result);
            return (int)Json(api.PostAsync("apiv2/consentuser", JsonBody(new { FirstName = "Ann", LastName = "Lee", Email = email })).Result)["id"];
        }

        /// <summary>The mails the mail stand-in received for the address, oldest first.</summary>
        JToken[] MailsTo(string email) =>
            JArray.Parse(_app.Mail.Get("/v3/received")).Where(m => (string)m["personalizations"][0]["to"][0]["email"] == email).ToArray();

        /// <summary>Waits (up to a minute) until the mail stand-in holds <paramref name="count"/> mails to <paramref name="email"/>.</summary>
        void Mails(string email, int count)
        {
            for (var i = 0; i < 60 && MailsTo(email).Length < count; i++)
                Thread.Sleep(1000);
        }

        /// <summary>The sign-in link of the last mail the mail stand-in received for the address.</summary>
        string MailedLink(string email) =>
            (string)MailsTo(email).Last()["personalizations"][0]["dynamic_template_data"]["consent_button_link"];

        [Fact]
        public void HostingPageAndItsInstanceInformationAreShown()
        {
            using (var session = _app.SignIn())
            {
                Assert.Contains("id=\"hosting-settings-form\"", Page(session, "hosting"));
                Assert.Contains("applicationStarted", Page(session, "apiv2/hosting/instance/info"));
            }
        }

        [Fact]
        public void VideoServerPagesShowItsStorageShapeTagsAndStorages()
        {
            using (var standIn = new QuasaRo.Tests.Video.VidispineStandIn())
            using (var session = _app.SignIn())
            {
                var config = new VidispineConfig { BaseUrl = standIn.BaseUrl, Username = "admin", Password = "secret" };
                var api = new ApiHelper(config);
                api.Put("shape-tag/quasaro_mp4", null, new TranscodePresetDocument { Name = "quasaro_mp4", Format = "mp4" });
                config.StorageId = api.Post<StorageDocument>("storage", null, new StorageDocument { Type = "LOCAL", Capacity = 1L << 30 }, "application/json").Id;
                // the storage type's settings have no page (the app takes them from web.config's video-server section at start)
                int id;
                using (var db = new System.Data.SqlClient.SqlConnection(_app.DatabaseConnectionString))
                {
                    db.Open();
                    var insert = db.CreateCommand();
                    insert.CommandText = "INSERT INTO MediaStorageTypes (Type, Priority, Settings) VALUES (@type, 0, @settings); SELECT MAX(MediaStorageTypeId) FROM MediaStorageTypes";
                    insert.Parameters.AddWithValue("@type", "QuasaRo.Core.Vidispine.Storage.VidispineMediaStorage,QuasaRo.Core.Vidispine");
                    insert.Parameters.AddWithValue("@settings", config.ToJson());
                    id = Convert.ToInt32(insert.ExecuteScalar());
                }
                // the setup wizard's storage step saves the storages as listed and reloads the active ones
                Found(session.PostForm("setup/install/index/configurestoragestep", null));
                Assert.Contains("href=\"/Vidispine/" + id, Page(session, "utility/mediastorage"));
                Assert.Contains("Storage " + config.StorageId, Page(session, "vidispine/" + id + "/settings"));
                Assert.Contains("quasaro_mp4", Page(session, "vidispine/" + id + "/settings/shapetags"));
                Assert.Contains(config.StorageId, Page(session, "vidispine/" + id + "/storage"));
                // a link to a shape's delete (a GET) deletes nothing; the shape page's form does
                api.Post("import", new System.Collections.Specialized.NameValueCollection { { "uri", new Uri(typeof(ViewsAdminTests).Assembly.Location).AbsoluteUri } });
                List<Item> items = null;
                for (var i = 0; i < 100 && (items = api.Get<ItemListDocument>("item").Item).Count == 0; i++) Thread.Sleep(100);
                var shape = "?itemId=" + items[0].Id + "&shapeId=" + api.Get<URIListDocument>("item/" + items[0].Id + "/shape").Uri[0];
                Assert.Equal(HttpStatusCode.NotFound, session.Get("vidispine/" + id + "/settings/deleteshape" + shape).StatusCode);
                Found(session.PostForm("vidispine/" + id + "/settings/shape" + shape, null, "vidispine/" + id + "/settings/deleteshape" + shape));
                Found(session.PostForm("utility/mediastorage/delete/" + id, null));
            }
        }

        static string Suffix() => Guid.NewGuid().ToString("N").Substring(0, 6);

        static JObject Json(HttpResponseMessage response) => JObject.Parse(Ok(response));

        static string Ok(HttpResponseMessage response)
        {
            var text = WebSession.Text(response);
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + Regex.Match(text, "id=\"error-message\">([^<]*)").Groups[1].Value);
            return text;
        }

        static void Sent(HttpResponseMessage response) =>
            Assert.True(response.IsSuccessStatusCode, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + WebSession.Text(response));
    }
}
