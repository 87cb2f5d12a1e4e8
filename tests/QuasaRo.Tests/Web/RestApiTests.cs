using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QuasaRo.Tests.Web
{
    /// <summary>The main operation of each REST (apiv2) controller, called with the SDK client identity's bearer token.</summary>
    [Collection("WebApp")]
    public class RestApiTests : IDisposable
    {
        readonly HttpClient _api;

        public RestApiTests(WebAppFixture app) { _api = app.ApiClient(); }

        public void Dispose() => _api.Dispose();

        JToken Send(HttpMethod method, string path, object body = null, HttpStatusCode expected = HttpStatusCode.OK)
        {
            var request = new HttpRequestMessage(method, "apiv2/" + path);
            if (body != null) request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            var response = _api.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(response.StatusCode == expected, method + " " + path + " answered " + (int)response.StatusCode + ": " + text);
            return text.Length == 0 ? null : JToken.Parse(text);
        }

        [Fact]
        public void AgreementsAreSavedAndFound()
        {
            var saved = Send(HttpMethod.Post, "agreementservice/Save", new { AgreementIdentifier = "Model release 7", Comment = "signed" });
            var found = Send(HttpMethod.Post, "agreement/Find", new { });
            Assert.Contains(found, a => (int)a["id"] == (int)saved["Id"] && (string)a["agreementIdentifier"] == "Model release 7");
        }

        [Fact]
        public void CollectionsAreSavedAndListed()
        {
            var saved = Send(HttpMethod.Post, "collectionservice/Save", new { Name = "Spring campaign" });
            Assert.Contains(Send(HttpMethod.Post, "collectionservice/GetAll"), c => (int)c["Id"] == (int)saved["Id"]);
        }

        [Fact]
        public void ConsentUsersGiveConsentToAgreementsWithTheirSettings()
        {
            var settings = Send(HttpMethod.Get, "consentagreementsettings");
            settings["loginLinkValidHours"] = 48;
            Send(HttpMethod.Put, "consentagreementsettings", settings, HttpStatusCode.NoContent);
            Assert.Equal(48, (int)Send(HttpMethod.Get, "consentagreementsettings")["loginLinkValidHours"]);

            var agreement = Send(HttpMethod.Post, "consentagreement", new { Name = "Portrait consent" });
            Assert.Contains(Send(HttpMethod.Get, "consentagreement"), a => (int)a["id"] == (int)agreement["id"]);
            var user = Send(HttpMethod.Post, "consentuser", new { FirstName = "Ann", LastName = "Lee", Email = "ann.lee@example.com" });
            Assert.Contains(Send(HttpMethod.Get, "consentuser")["value"], u => (int)u["id"] == (int)user["id"]);

            Send(HttpMethod.Put, $"consentuseragreement/{user["id"]}/{agreement["id"]}", new { }, HttpStatusCode.NoContent);
            var given = Send(HttpMethod.Get, $"consentuseragreement/consentuser/{user["id"]}");
            Assert.Equal((int)agreement["id"], (int)given.Single()["consentAgreementId"]);
        }

        [Fact]
        public void QueuedOperationsAreListedAndTheQueueIsTriggered()
        {
            Assert.NotNull(Send(HttpMethod.Get, "queuedoperations")["@odata.count"]);
            Send(HttpMethod.Post, "queuedoperations", null, HttpStatusCode.NoContent);
        }

        [Fact]
        public void HostingInstanceSettingsAreStored()
        {
            Send(HttpMethod.Post, "hosting/instance/settings", new { timeZoneString = "W. Europe Standard Time", cultureName = "sv-SE" }, HttpStatusCode.NoContent);
            Assert.Equal("sv-SE", (string)Send(HttpMethod.Get, "hosting/instance/settings")["cultureName"]);
        }

        [Fact]
        public void StoringAnUnknownUploadLeavesTheVaultAsItWas()
        {
            var vault = (int)Send(HttpMethod.Post, "vaultservice/Save", new { Vault = new { Name = "Unknown upload " + Guid.NewGuid().ToString("N") }, Options = "Vault" })["Id"];
            Send(HttpMethod.Post, "mediacontentservice/StoreContentInVault", new { uploadFileId = Guid.NewGuid().ToString("N"), filename = "missing.png", contentType = "image/png", vaultId = vault }, HttpStatusCode.InternalServerError);
            var found = Send(HttpMethod.Post, "mediaservice/Find", JObject.Parse("{'Filter':{'VaultId':[" + vault + "],'MediaItemState':'All'},'Populate':{'MediaFormats':[{'$type':'QuasaRo.Common.Data.ImageFormat, QuasaRo.Common','Width':100}]}}"));
            Assert.Empty(found);
        }

        [Fact]
        public void AssetSearchAndSuggestFindNothingForAnUnknownWord()
        {
            Assert.True((bool)Send(HttpMethod.Get, "assets/info")["SearchEnabled"]);
            Assert.Empty(Send(HttpMethod.Get, "assets?search=nothing-matches")["value"] ?? new JArray());
            Assert.Empty(Send(HttpMethod.Get, "assets/suggest?search=nothing-matches")["value"] ?? new JArray());
        }
    }
}
