using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json.Linq;
using Xunit;
using static QuasaRo.Tests.Web.WebPages;

namespace QuasaRo.Tests.Web
{
    /// <summary>
    /// The main screens' jobs in the browser's way: each test requests the pages (Views/), posts their forms (or sends
    /// what the pages' scripts send) and checks the data the next page shows.
    /// </summary>
    [Collection("WebApp")]
    public class ViewsMainTests
    {
        readonly WebAppFixture _app;

        public ViewsMainTests(WebAppFixture app) { _app = app; }

        [Fact]
        public void SignInPageRefusesAWrongPasswordAndSignsInTheAdministrator()
        {
            using (var session = _app.NewSession())
            {
                Assert.Contains("name=\"Password\"", Page(session, "account/login"));
                var wrong = session.PostForm("account/login", Values("Username", WebAppFixture.AdminUsername, "Password", "wrong"));
                Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
                Assert.Contains("validation-summary-errors", WebSession.Text(wrong));
            }
            using (var session = _app.SignIn())
            {
                Assert.Contains("id=\"library-search\"", Page(session, "library"));
                Assert.Contains(WebAppFixture.AdminUsername, Page(session, "library"));
            }
        }

        [Fact]
        public void ErrorPagesShowNotFound()
        {
            using (var session = _app.SignIn())
            {
                var share = session.Get("share/index/nosuchshare");
                Assert.Equal(HttpStatusCode.NotFound, share.StatusCode);
                Assert.Contains("Share not found", WebSession.Text(share));
                var item = session.Get("library/information/987654");
                Assert.Equal(HttpStatusCode.NotFound, item.StatusCode);
                Assert.Contains("id=\"error-title\"", WebSession.Text(item));
            }
        }

        [Fact]
        public void VaultIsCreatedEditedAndGivesAccess()
        {
            using (var session = _app.SignIn())
            {
                var id = NewVault(session, "Vault edit");
                var edit = Page(session, "vault/edit?vaultId=" + id);
                Assert.Contains("value=\"Vault edit ", edit);
                var saved = Json(session.Send(HttpMethod.Post, "vault/save", WebSession.FormOf(edit, Values(
                    "Vault.Name", "Vault edited", "Vault.AccessList.Index", "new", "Vault.AccessList[new].ClaimType", "http://schemas.quasaro.se/ws/2016/identity/claims/isApproved",
                    "Vault.AccessList[new].ClaimValue", "true", "Vault.AccessList[new].Role", "Contribute"))));
                Assert.Equal("Vault edited", (string)saved["Name"]);
                edit = Page(session, "vault/edit?vaultId=" + id);
                Assert.Contains("value=\"http://schemas.quasaro.se/ws/2016/identity/claims/isApproved\"", edit);
                Assert.Contains("Vault edited", Page(session, "library/refreshvaultlist"));
            }
        }

        [Fact]
        public void ImportUploadsAFileThatTheOrganizePageShows()
        {
            using (var session = _app.SignIn())
            {
                var vault = NewVault(session, "Import vault");
                var import = Page(session, "import");
                Assert.Contains("value=\"" + vault + "\"", import);
                var batch = Regex.Match(import, "id=\"organize-batch\" href=\"/([^\"]+)\"").Groups[1].Value;
                Upload(session, vault, "import-one.png");
                var organize = StoredPage(session, batch);
                Assert.Contains("value=\"import-one.png\"", organize);
            }
        }

        [Fact]
        public void OrganizeEditsNameAndCategoryThenMovesTheItem()
        {
            using (var session = _app.SignIn())
            {
                var category = (int)((JObject)Json(ScriptPost(session, Page(session, "organize"), "apiv2/categoryservice/save", new StringContent("{\"Name\":\"Organized\",\"ParentId\":0}", Encoding.UTF8, "application/json")))).GetValue("Id", StringComparison.OrdinalIgnoreCase);
                var id = UploadedItem(session, NewVault(session, "Organize vault"), "organize-me.png");
                var items = Page(session, "organize/items/" + id);
                var saved = session.Send(HttpMethod.Post, "organize/items/" + id, WebSession.FormOf(items, Values("Items[0].Name", "organized.png", "Items[0].SelectedCategoriesString", category.ToString())));
                Assert.Equal(HttpStatusCode.Found, saved.StatusCode);
                var information = Page(session, "library/information/" + id);
                Assert.Contains("organized.png", information);
                Assert.Contains("Organized", information);

                var target = NewVault(session, "Move target");
                var move = Page(session, "organize/move?id=" + id + "&vaultId=" + target);
                Assert.Equal(HttpStatusCode.Found, session.Send(HttpMethod.Post, "organize/move?id=" + id + "&vaultId=" + target, WebSession.FormOf(move, null)).StatusCode);
                Assert.Contains("Move target", Page(session, "library/information/" + id));
            }
        }

        [Fact]
        public void MetadataIsEditedOnTheOrganizePageAndShown()
        {
            using (var session = _app.SignIn())
            {
                var id = UploadedItem(session, NewVault(session, "Metadata vault"), "described.png");
                var items = Page(session, "organize/items/" + id);
                var field = Regex.Match(items, "name=\"(Items\\[0\\]\\.Metadata\\[\\d+\\])\\.Type\" value=\"MetadataString\" />\\s*<label>\\s*Description").Groups[1].Value;
                var saved = session.Send(HttpMethod.Post, "organize/items/" + id, WebSession.FormOf(items, Values(field + ".StringValue", "Harbour at dawn")));
                Assert.Equal(HttpStatusCode.Found, saved.StatusCode);
                Assert.Contains("Harbour at dawn", Page(session, "library/metadata/" + id));
            }
        }

        [Fact]
        public void LibrarySearchFiltersByVaultAndPages()
        {
            using (var session = _app.SignIn())
            {
                var vault = NewVault(session, "Search vault");
                var id = OrganizedItem(session, vault, "searchable.png");
                var hit = WaitFor(() => Page(session, "library/search?X-Requested-With=XMLHttpRequest&SearchQuery=searchable&SelectedVaultIds=" + vault), p => p.Contains("id=\"media-" + id + "\""));
                Assert.Contains("searchable.png", hit);
                var other = Page(session, "library/search?X-Requested-With=XMLHttpRequest&SearchQuery=searchable&SelectedVaultIds=" + NewVault(session, "Empty vault"));
                Assert.DoesNotContain("id=\"media-" + id + "\"", other);
                Assert.DoesNotContain("id=\"media-" + id + "\"", Page(session, "library/search?X-Requested-With=XMLHttpRequest&SearchQuery=searchable&PageNo=1"));
                // the database search, which the library uses while the search engine is off
                Assert.Equal(HttpStatusCode.Found, session.Get("utility/searchengine/setsearchdisabled?disabled=true").StatusCode);
                try
                {
                    Assert.Contains("id=\"media-" + id + "\"", Page(session, "library/search?X-Requested-With=XMLHttpRequest&SearchQuery=searchable&SelectedVaultIds=" + vault));
                }
                finally { session.Get("utility/searchengine/setsearchdisabled?disabled=false"); }
            }
        }

        [Fact]
        public void MediaItemShowsInformationMetadataAndVersions()
        {
            using (var session = _app.SignIn())
            {
                var id = UploadedItem(session, NewVault(session, "Info vault"), "info.png");
                Assert.Contains("info.png", Page(session, "library/information/" + id));
                Assert.Contains("id=\"metadata\"", Page(session, "library/metadata/" + id));
                var library = Page(session, "library");
                var versions = ScriptPost(session, library, "version/manageversions", Form("mediaItemId", id.ToString(), "sortField", "1", "sortDirection", "0"));
                Assert.Contains("info.png", WebSession.Text(versions));
            }
        }

        [Fact]
        public void ShareIsCreatedAndOpensForAnyone()
        {
            using (var session = _app.SignIn())
            {
                var id = UploadedItem(session, NewVault(session, "Share vault"), "shared.png");
                var dialog = Page(session, "share/new?MediaItemId=" + id);
                var created = Json(session.Send(HttpMethod.Post, "share/create", WebSession.FormOf(dialog, Values("Title", "Holiday share", "MediaFormatId", "1"))));
                using (var anonymous = _app.NewSession())
                {
                    var share = Page(anonymous, ((string)created["Url"]).TrimStart('/'));
                    Assert.Contains("Holiday share", share);
                    Assert.Contains("shared.png", share);
                }
            }
        }

        [Fact]
        public void ShareServiceGivesTheSharesItemsWithoutPublishInfo()
        {
            using (var session = _app.SignIn())
            using (var api = _app.ApiClient())
            {
                var id = UploadedItem(session, NewVault(session, "Share get vault"), "got.png");
                var share = NewShare(session, "Got share", id);
                // the SDK's Get with no query (MediaShareServiceClientProxy sends {id, query})
                var got = Json(api.PostAsync("apiv2/mediashareservice/get", JsonBody(new { id = share, query = (object)null })).Result);
                Assert.Contains(got["Items"], i => (int)i["Id"] == id);
            }
        }

        [Fact]
        public void SeveralItemsDownloadAsOneZipFromTheLibraryAndFromTheirShare()
        {
            using (var session = _app.SignIn())
            {
                var vault = NewVault(session, "Zip vault");
                var first = UploadedItem(session, vault, "zip-one.png");
                var second = UploadedItem(session, vault, "zip-two.png");
                Assert.Equal(2, ZipEntries(session, session.Get($"library/downloadmediaitems?mediaItemIds={first},{second}&formatId=1")));
                // written under the web app's own App_Data
                Assert.NotEmpty(Directory.GetFiles(Path.Combine(_app.RunDir, "App_Data", "Zip"), "*.zip"));
                var share = NewShare(session, "Zip share", first, second);
                using (var anonymous = _app.NewSession())
                    Assert.Equal(2, ZipEntries(anonymous, anonymous.Get("share/downloadzip/" + share)));
            }
        }

        [Fact]
        public void PublishGivesALinkThatThePublishListShows()
        {
            using (var session = _app.SignIn())
            {
                var id = UploadedItem(session, NewVault(session, "Publish vault"), "published.png");
                var dialog = Page(session, "media-externalLink?MediaId=" + id + "&MediaFormatId=1");
                Assert.Contains("id=\"publish-form\"", dialog);
                var library = Page(session, "library");
                var published = Json(ScriptPost(session, library, "media-get-externalLink", Form("MediaItemId", id.ToString(), "MediaFormatId", "1", "Text", "Press page", "Url", "http://example.org/press")));
                Assert.False(string.IsNullOrEmpty((string)published["Link"]));
                var list = ScriptPost(session, library, "publish/listpublishes", Form("mediaItemId", id.ToString(), "sortField", "6", "sortDirection", "0"));
                Assert.Contains("Press page", WebSession.Text(list));
            }
        }

        [Fact]
        public void MediaFormatIsSavedAndListed()
        {
            using (var session = _app.SignIn())
            {
                var page = Page(session, "mediaformat");
                var form = Regex.Match(page, "<div id=\"format-new\">.*?</div>", RegexOptions.Singleline).Value;
                var saved = Json(session.Send(HttpMethod.Post, "mediaformat/save", WebSession.FormOf(form, Values("Name", "Small web", "Width", "320", "Height", "200"))));
                Assert.Equal(320, (int)saved["Width"]);
                Assert.Contains("Small web", Page(session, "mediaformat"));
            }
        }

        [Fact]
        public void MetadataDefinitionIsCreatedAndListed()
        {
            using (var session = _app.SignIn())
            {
                var page = Page(session, "metadatadefinition");
                var form = Regex.Match(page, "<div id=\"definition-new\">.*?</form>", RegexOptions.Singleline).Value;
                var created = Json(session.Send(HttpMethod.Post, "metadatadefinition/create", WebSession.FormOf(form, Values("Name", "Photographer", "MetadataType", "String"))));
                Assert.Equal("Photographer", (string)created["Name"]);
                Assert.Contains("Photographer", Page(session, "metadatadefinition"));
            }
        }

        [Fact]
        public void MetadataPanelShowsADefinitionOfTheVaultSetInOrganize()
        {
            using (var session = _app.SignIn())
            using (var api = _app.ApiClient())
            {
                var page = Page(session, "metadatadefinition");
                var form = Regex.Match(page, "<div id=\"definition-new\">.*?</form>", RegexOptions.Singleline).Value;
                var name = "Location " + Guid.NewGuid().ToString("N").Substring(0, 6);
                var definition = (int)Json(session.Send(HttpMethod.Post, "metadatadefinition/create", WebSession.FormOf(form, Values("Name", name, "MetadataType", "String"))))["Id"];
                // the vault page offers User definitions only, so the vault takes the custom one through the REST API
                var vault = (int)Json(api.PostAsync("apiv2/vaultservice/Save", JsonBody(new { Vault = new { Name = name, MetadataDefinitions = new[] { new { MetadataDefinition = new { Id = definition } } } }, Options = "Vault, MetadataDefinitions" })).Result)["Id"];
                var id = UploadedItem(session, vault, "located.png");
                var items = Page(session, "organize/items/" + id);
                var field = Regex.Match(items, "name=\"(Items\\[0\\]\\.Metadata\\[\\d+\\])\\.Type\" value=\"MetadataString\" />\\s*<label>\\s*" + name).Groups[1].Value;
                Assert.Equal(HttpStatusCode.Found, session.Send(HttpMethod.Post, "organize/items/" + id, WebSession.FormOf(items, Values(field + ".StringValue", "North pier"))).StatusCode);
                var panel = Page(session, "library/metadata/" + id);
                Assert.Contains(name, panel);
                Assert.Contains("North pier", panel);
            }
        }

        [Fact]
        public void CollectionIsCreatedAndTakesAnItem()
        {
            using (var session = _app.SignIn())
            {
                var id = UploadedItem(session, NewVault(session, "Collection vault"), "collected.png");
                var dialog = Page(session, "collection/createoredit");
                var collection = (int)Json(session.Send(HttpMethod.Post, "collection/save", WebSession.FormOf(dialog, Values("Name", "Favourites"))))["id"];
                var library = Page(session, "library");
                Assert.Equal(HttpStatusCode.NoContent, ScriptPost(session, library, "collection/addtocollection", Form("collectionId", collection.ToString(), "mediaItemIds", id.ToString())).StatusCode);
                Assert.Contains("Favourites (1)", Page(session, "library/refreshcollectionlist"));
            }
        }

        [Fact]
        public void AgreementIsCreatedAndListed()
        {
            using (var session = _app.SignIn())
            {
                var dialog = Page(session, "agreement/createoredit");
                var saved = Json(session.Send(HttpMethod.Post, "agreement/save", WebSession.FormOf(dialog, Values("Agreement.AgreementIdentifier", "AG-7", "Agreement.LegalBasis", "2", "Agreement.Comment", "model release"))));
                Assert.Equal("AG-7", (string)saved["agreement"]["AgreementIdentifier"]);
                var list = Page(session, "agreement/getagreementlist?SearchTerm=AG-7");
                Assert.Contains("AG-7", list);
                Assert.Contains("model release", list);
            }
        }

        [Fact]
        public void OAuthAuthorizePageAsksAndAllowGivesACode()
        {
            using (var session = _app.SignIn())
            {
                var clientId = NewClient(session, "Photo app");
                var path = "oauth/authorize?client_id=" + clientId + "&response_type=code&state=s1&redirect_uri=" + Uri.EscapeDataString("https://example.org/callback");
                var page = Page(session, path);
                Assert.Contains("Photo app", page);
                var allowed = session.Send(HttpMethod.Post, path, WebSession.FormOf(page, Values("allow", "allow")));
                Assert.Equal(HttpStatusCode.Found, allowed.StatusCode);
                Assert.Matches("^https://example.org/callback\\?code=[^&]+&state=s1", allowed.Headers.Location.OriginalString);
            }
        }

        [Fact]
        public void OAuthAllowPostedWithoutTheConsentPagesTokenGivesNoCode()
        {
            using (var session = _app.SignIn())
            {
                var path = "oauth/authorize?client_id=" + NewClient(session, "Other app") + "&response_type=code&redirect_uri=" + Uri.EscapeDataString("https://example.org/callback");
                var posted = session.Send(HttpMethod.Post, path, WebSession.FormOf(Page(session, path), Values("allow", "allow", "__RequestVerificationToken", "")));
                Assert.NotEqual(HttpStatusCode.Found, posted.StatusCode);
            }
        }

        [Fact]
        public void TheImplicitFlowGivesATokenThatWorksOnTheApi()
        {
            using (var session = _app.SignIn())
            {
                var path = "oauth/authorize?client_id=" + NewClient(session, "Viewer app") + "&response_type=token&redirect_uri=" + Uri.EscapeDataString("https://example.org/callback");
                var allowed = session.Send(HttpMethod.Post, path, WebSession.FormOf(Page(session, path), Values("allow", "allow")));
                Assert.Equal(HttpStatusCode.Found, allowed.StatusCode);
                var token = Regex.Match(allowed.Headers.Location.OriginalString, "^https://example.org/callback#access_token=([^&]+)&token_type=bearer&expires_in=3600$").Groups[1].Value;
                var user = JObject.Parse(_app.ApiClient(Uri.UnescapeDataString(token)).GetStringAsync("apiv2/account/user").Result);
                Assert.Equal(WebAppFixture.AdminEmail, (string)user["email"]);
            }
        }

        [Fact]
        public void DeviceActivationAsksForThePinAndRefusesAnUnknownOne()
        {
            using (var session = _app.SignIn())
            {
                Assert.Contains("name=\"pin\"", Page(session, "activate"));
                var unknown = session.Get("activate/123456");
                Assert.Equal(HttpStatusCode.Found, unknown.StatusCode);
                Assert.Contains("error=pin_expired", unknown.Headers.Location.OriginalString);
                Assert.Contains("id=\"activate-result\"", Page(session, unknown.Headers.Location.OriginalString.TrimStart('/')));
            }
        }

        // --- helpers: the forms and script requests of the pages

        static FormUrlEncodedContent Form(params string[] pairs) =>
            new FormUrlEncodedContent(Enumerable.Range(0, pairs.Length / 2).Select(i => new KeyValuePair<string, string>(pairs[2 * i], pairs[2 * i + 1])));

        static string Ok(HttpResponseMessage response)
        {
            var text = WebSession.Text(response);
            Assert.True(response.IsSuccessStatusCode, response.RequestMessage.RequestUri + " answered " + (int)response.StatusCode + ": " + text);
            return text;
        }

        static JToken Json(HttpResponseMessage response) => JToken.Parse(Ok(response));

        /// <summary>What the layout's script sends: the page's anti-forgery pair in the __ApiRequestVerificationToken header.</summary>
        static HttpResponseMessage ScriptPost(WebSession session, string page, string path, HttpContent content)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = content };
            request.Headers.Add("X-Requested-With", "XMLHttpRequest");
            request.Headers.Add("__ApiRequestVerificationToken", WebUtility.HtmlDecode(Regex.Match(page, "<meta name=\"__ApiRequestVerificationToken\" content=\"([^\"]*)\"").Groups[1].Value));
            return session.Client.SendAsync(request).Result;
        }

        /// <summary>A client identity made on the admin page (Utility/ClientIdentity/Create).</summary>
        static string NewClient(WebSession session, string application)
        {
            var id = "views-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            var created = session.PostForm("utility/clientidentity/create", Values("Id", id, "Secret", ClientSecret, "ApplicationName", application,
                "Author", "QA", "RedirectUrl", "https://example.org/callback"));
            Assert.True(created.StatusCode == HttpStatusCode.Found, "client identity: " + (int)created.StatusCode + " " + WebSession.Text(created));
            return id;
        }

        const string ClientSecret = "views-secret-1";

        /// <summary>A share of the items made in the share dialog (Share/New, Share/Create); its id.</summary>
        static string NewShare(WebSession session, string title, params int[] items)
        {
            var dialog = Page(session, "share/new?" + string.Join("&", items.Select(i => "MediaItemId=" + i)));
            var created = Json(session.Send(HttpMethod.Post, "share/create", WebSession.FormOf(dialog, Values("Title", title, "MediaFormatId", "1"))));
            return ((string)created["Url"]).Split('/').Last();
        }

        /// <summary>The number of entries of the zip a download action redirects to (MediaController.GetZipArchive).</summary>
        static int ZipEntries(WebSession session, HttpResponseMessage download)
        {
            Assert.True(download.StatusCode == HttpStatusCode.Found, download.RequestMessage.RequestUri + " answered " + (int)download.StatusCode + ": " + WebSession.Text(download));
            var zip = session.Get(download.Headers.Location.OriginalString.TrimStart('/'));
            Assert.Equal("application/zip", zip.Content.Headers.ContentType?.MediaType);
            using (var archive = ZipFile.Read(new MemoryStream(zip.Content.ReadAsByteArrayAsync().Result)))
                return archive.Count;
        }

        static int NewVault(WebSession session, string name)
        {
            var dialog = Page(session, "vault");
            return (int)Json(session.Send(HttpMethod.Post, "vault/save", WebSession.FormOf(dialog, Values("Vault.Name", name + " " + Guid.NewGuid().ToString("N").Substring(0, 6)))))["Id"];
        }

        /// <summary>The import page's upload: one file posted to Upload/Upload with its vault and name.</summary>
        static void Upload(WebSession session, int vault, string fileName)
        {
            var content = new MultipartFormDataContent
            {
                { new StringContent(vault.ToString()), "vaultId" },
                { new StringContent(fileName), "fileName" },
                { new ByteArrayContent(Convert.FromBase64String("iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAEUlEQVR4nGM4ISeHFTEMpAQAaYgwwWSFouIAAAAASUVORK5CYII=")), "file", fileName }
            };
            var response = session.Send(HttpMethod.Post, "upload/upload", content);
            Assert.True(response.StatusCode == HttpStatusCode.OK, "upload answered " + (int)response.StatusCode + ": " + WebSession.Text(response));
        }

        /// <summary>Uploads through the import page and reads the new item's id from the organize page of the batch.</summary>
        int UploadedItem(WebSession session, int vault, string fileName)
        {
            var batch = Regex.Match(Page(session, "import"), "id=\"organize-batch\" href=\"/([^\"]+)\"").Groups[1].Value;
            Upload(session, vault, fileName);
            return int.Parse(Regex.Match(StoredPage(session, batch), "name=\"Items\\[0\\]\\.Id\" value=\"(\\d+)\"").Groups[1].Value);
        }

        /// <summary>A page of freshly uploaded items, once StoreMediaJob (triggered as the job monitor does) has stored them.</summary>
        string StoredPage(WebSession session, string path)
        {
            _app.TriggerJob("StoreMediaJob");
            for (var i = 0; i < 60 && session.Get(path).StatusCode != HttpStatusCode.OK; i++) Thread.Sleep(1000);
            return Page(session, path);
        }

        /// <summary>An uploaded item saved once through the organize form (so the library lists it).</summary>
        int OrganizedItem(WebSession session, int vault, string fileName)
        {
            var id = UploadedItem(session, vault, fileName);
            var items = Page(session, "organize/items/" + id);
            Assert.Equal(HttpStatusCode.Found, session.Send(HttpMethod.Post, "organize/items/" + id, WebSession.FormOf(items, null)).StatusCode);
            return id;
        }

        static string WaitFor(Func<string> get, Func<string, bool> done)
        {
            var text = get();
            for (var i = 0; i < 60 && !done(text); i++)
            {
                Thread.Sleep(1000);
                text = get();
            }
            return text;
        }
    }
}
