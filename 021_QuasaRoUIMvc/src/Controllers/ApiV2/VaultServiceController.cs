namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's VaultServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("vaultservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class VaultServiceController : ApiControllerBase
    {
        private readonly IVaultService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IVaultService>();

        [HttpPost]
        public List<Vault> Find([FromBody] VaultQuery query)
        {
            Request.ValidateBodyParameterNotNull(query);
            return _service.Find(query);
        }

        [HttpPost]
        public void Delete([FromBody] int vaultId)
        {
            _service.Delete(vaultId);
        }

        [HttpPost]
        public Vault Save([FromBody] SaveRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.Save(request.Vault, request.Options);
        }

        [HttpPost]
        public List<VaultStatistics> FindStatistics([FromBody] VaultStatisticsQuery query)
        {
            Request.ValidateBodyParameterNotNull(query);
            return _service.FindStatistics(query);
        }

        [HttpPost]
        public IList<Vault> GetDeletedVaults([FromBody] SkipTakeRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.GetDeletedVaults(request.Skip, request.Take);
        }

        [HttpPost]
        public void UndeleteVault([FromBody] int id)
        {
            _service.UndeleteVault(id);
        }

        public class SaveRequest
        {
            [Newtonsoft.Json.JsonProperty("vault")]
            public Vault Vault;

            [Newtonsoft.Json.JsonProperty("options")]
            public VaultServiceSaveOptions Options;
        }

        public class SkipTakeRequest
        {
            [Newtonsoft.Json.JsonProperty("skip")]
            public int Skip;

            [Newtonsoft.Json.JsonProperty("take")]
            public int Take;
        }
    }
}
