using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json.Linq;
using QuasaRo.Client.Configuration;
using QuasaRo.Client.Rest;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Caching;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Data.Query;
using QuasaRo.Client;
using QuasaRo.Common.Services;
using QuasaRo.Tests.Web;
using Xunit;

namespace QuasaRo.Tests.Cms
{
    /// <summary>
    /// The add-on's REST stores' main calls and its thumbnail format lookup, in the CMS site (CmsSite) against the
    /// running web app, with one image uploaded through the SDK and a CMS page whose media properties hold it.
    /// </summary>
    [Collection("WebApp")]
    public class CmsStoreTests
    {
        const int PageId = 5;
        static readonly object Lock = new object();
        static CmsSite _site;
        static int _mediaItemId;
        static string _category;

        public CmsStoreTests(WebAppFixture app)
        {
            lock (Lock)
            {
                if (_site != null) return;
                var options = new QuasaRoClientOptions
                {
                    ApiUrl = new Uri(app.BaseUrl, "apiv2/"),
                    SdkUser = new CredentialsOptions { Username = WebAppFixture.ClientId, Password = WebAppFixture.ClientSecret }
                };
                var client = new QuasaRo.Client.Client(options, new MemoryObjectCache(new MemoryCache(new MemoryCacheOptions())), new HttpRestClientChannelFactory(options));
                // the CMS's editors (role WebEditors) may contribute to the vault
                var vault = client.CreateChannel<IVaultService>().Save(new Vault
                {
                    Name = "CMS " + Guid.NewGuid().ToString("N").Substring(0, 6),
                    AccessList = new List<VaultAccess> { new VaultAccess { ClaimType = System.Security.Claims.ClaimTypes.Role, ClaimValue = "WebEditors", Role = VaultRoles.Contribute } }
                }, VaultServiceSaveOptions.Vault | VaultServiceSaveOptions.AccessRights);
                var file = client.CreateChannel<IUploadService>().UploadFileContent(new MemoryStream(Convert.FromBase64String(
                    "iVBORw0KGgoAAAANSUhEUgAAAAgAAAAGCAIAAABxZ0isAAAAEUlEQVR4nGM4ISeHFTEMpAQAaYgwwWSFouIAAAAASUVORK5CYII=")), null);
                var item = client.CreateChannel<IMediaContentService>().StoreContentInVault(file, "cms.png", "image/png", vault.Id);
                // the web app stores the upload with its StoreMediaJob; until then the item has no media information
                var stored = new MediaItemQuery { Filter = { MediaItemState = MediaItemStates.All } };
                stored.Filter.Id.Add(item.Id);
                for (var i = 0; ; i++)
                {
                    app.TriggerJob("StoreMediaJob");
                    Thread.Sleep(2000);
                    try { item = client.CreateChannel<IMediaService>().Find(stored).Single(); break; }
                    catch (QuasaRoClientException) when (i < 30) { }
                }
                client.CreateChannel<IMediaService>().Save(new List<MediaItem> { item }, MediaServiceSaveOptions.MarkAsOrganized);
                // the add-on looks its thumbnail formats up (MediaFormatUtil); the web app makes a format on its first use
                client.CreateChannel<IMediaFormatService>().FindFormats(new[] { Thumbnail(279, 199), Thumbnail(141, 104), Thumbnail(120, 90) });
                _category = "CMS " + Guid.NewGuid().ToString("N").Substring(0, 6);
                client.CreateChannel<ICategoryService>().Save(new Category { Name = _category });
                _mediaItemId = item.Id;
                _site = CmsSite.Start(app.BaseUrl, WebAppFixture.ClientId, WebAppFixture.ClientSecret, WebAppFixture.AdminUsername, Path.Combine(app.RunDir, "cms"));
                _site.SavePage(PageId, _mediaItemId);
            }
        }

        static MediaFormatBase Thumbnail(int width, int height)
        {
            var format = new ThumbnailFormat();
            format.Effects.Add(new ResizeEffect(width, height, ResizeMode.ScaleToFit));
            return format;
        }

        static JToken Store(string storeName, string query, string range = null)
        {
            string contentRange;
            return JToken.Parse(_site.Store(storeName, query, range, out contentRange));
        }

        [Fact]
        public void ThumbnailFormatLookupFindsOneFormatForTheSameEffects()
        {
            var first = JObject.Parse(_site.ThumbnailFormat(120, 90));
            var again = JObject.Parse(_site.ThumbnailFormat(120, 90));

            Assert.True((int)first["Id"] > 0);
            Assert.Equal((int)first["Id"], (int)again["Id"]);
        }

        [Fact]
        public void BrowserStoreFindsTheMediaItemAndAnswersItsRange()
        {
            string contentRange = null;
            JArray found = null;
            for (var i = 0; i < 30 && (found == null || !found.Any(m => (int)m["Id"] == _mediaItemId)); i++)
            {
                if (i > 0) Thread.Sleep(2000);
                found = JArray.Parse(_site.Store("quasarobrowserstore", "query=", "items=0-24", out contentRange));
            }

            Assert.Contains(found, m => (int)m["Id"] == _mediaItemId);
            Assert.StartsWith("items 0-" + (found.Count - 1) + "/", contentRange);
        }

        [Fact]
        public void CategoryStoreListsTheCategories()
        {
            Assert.Contains(Store("quasarocategorystore", ""), c => (string)c["Name"] == _category);
        }

        [Fact]
        public void MediaItemStoreAnswersTheItemWithTheEditorsVaultRole()
        {
            var item = Store("quasaromediaitemstore", "id=" + _mediaItemId);

            Assert.Equal(_mediaItemId, (int)item["Id"]);
            Assert.Equal((int)VaultRoles.Contribute, (int)item["VaultRole"]);
        }

        [Fact]
        public void MediaPropertyDataStoreRendersThePagePropertysThumbnail()
        {
            var data = Store("quasaromediapropertydatastore", "contextId=" + PageId + "&propertyName=Image&width=0&height=0&resizeMode=0");

            Assert.True((int)data["DefaultThumbnailId"] > 0);
            Assert.Contains("\"Id\":" + _mediaItemId, (string)data["Value"]);
            Assert.Contains("\"Url\":", (string)data["Thumbnails"]);
        }

        [Fact]
        public void MediaListPropertyDataStoreRendersThePagePropertysThumbnails()
        {
            var data = Store("quasaromedialistpropertydatastore", "contextId=" + PageId + "&propertyName=Images&width=0&height=0&resizeMode=0");

            Assert.True((int)data["FormatId"] > 0);
            Assert.Contains("\"Id\":" + _mediaItemId, (string)data["Value"]);
            Assert.EndsWith("images/propertymedia-default.png", (string)data["DefaultUrl"]);
        }
    }

    /// <summary>The store that answers from the CMS site alone (no call to the web app).</summary>
    public class CmsSettingsStoreTests
    {
        [Fact]
        public void PropertyMediaCommonSettingsStoreAnswersTheEditorUrls()
        {
            string contentRange;
            var dir = Path.Combine(Path.GetTempPath(), "quasaro-cms-" + Guid.NewGuid().ToString("N"));
            JObject data;
            try
            {
                data = JObject.Parse(CmsSite.Start(new Uri("http://127.0.0.1:1/"), "iv4sdk", "secret", "editor", dir).Store("quasaropropertymediacommonsettingsstore", "", null, out contentRange));
            }
            finally
            {
                Directory.Delete(dir, true);
            }

            Assert.Equal("/quasarows/", (string)data["IVProxyUrl"]);
            Assert.Equal("~/episerver/QuasaRo.EPiServer/ClientResources/Common/scripts/editor.html", (string)data["EditorUrl"]);
            Assert.Equal("editorOkButtonText", (string)data["Translations"]["OkButtonText"]);
        }
    }
}
