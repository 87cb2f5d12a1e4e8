namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaShareServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediashareservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaShareServiceController : ApiControllerBase
    {
        private readonly IMediaShareService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaShareService>();

        [HttpPost]
        public MediaShare Save([FromBody] MediaShare mediaShare)
        {
            Request.ValidateBodyParameterNotNull(mediaShare);
            return _service.Save(mediaShare);
        }

        [HttpPost]
        public MediaShare Get([FromBody] GetRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.Get(request.Id, request.Query);
        }

        [HttpPost]
        public IEnumerable<MediaShare> FindShareByMediaItemId([FromBody] int mediaItemId)
        {
            return _service.FindShareByMediaItemId(mediaItemId);
        }

        [HttpPost]
        public void Delete([FromBody] string shareId)
        {
            Request.ValidateBodyParameterNotNull(shareId);
            _service.Delete(shareId);
        }

        [HttpPost]
        public IEnumerable<MediaShare> GetShares([FromBody] IList<string> id)
        {
            Request.ValidateBodyParameterNotNull(id);
            return _service.GetShares(id);
        }

        public class GetRequest
        {
            [Newtonsoft.Json.JsonProperty("id")]
            public string Id;

            [Newtonsoft.Json.JsonProperty("query")]
            public MediaItemQuery Query;
        }
    }
}
