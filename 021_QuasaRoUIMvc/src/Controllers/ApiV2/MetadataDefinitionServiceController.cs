namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MetadataDefinitionServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("metadatadefinitionservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MetadataDefinitionServiceController : ApiControllerBase
    {
        private readonly IMetadataDefinitionService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMetadataDefinitionService>();

        [HttpPost]
        public List<MetadataDefinition> Find([FromBody] MetadataDefinitionQuery q)
        {
            Request.ValidateBodyParameterNotNull(q);
            return _service.Find(q);
        }

        [HttpPost]
        public int Save([FromBody] MetadataDefinition metadataDefinition)
        {
            Request.ValidateBodyParameterNotNull(metadataDefinition);
            return _service.Save(metadataDefinition);
        }

        [HttpPost]
        public void Delete([FromBody] int id)
        {
            _service.Delete(id);
        }

        [HttpPost]
        public bool IsInUse([FromBody] int metadataDefinitionId)
        {
            return _service.IsInUse(metadataDefinitionId);
        }
    }
}
