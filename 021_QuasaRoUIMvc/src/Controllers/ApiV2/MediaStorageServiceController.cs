namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaStorageServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediastorageservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaStorageServiceController : ApiControllerBase
    {
        private readonly IMediaStorageService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaStorageService>();

        [HttpPost]
        [HttpGet]
        public IList<StorageLicenseAgreement> GetActiveStorageLicenseAgreement()
        {
            return _service.GetActiveStorageLicenseAgreement();
        }

        [HttpPost]
        public StorageInfo GetStorageInfo([FromBody] int mediaItemId)
        {
            return _service.GetStorageInfo(mediaItemId);
        }
    }
}
