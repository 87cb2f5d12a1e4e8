namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaVersionServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediaversionservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaVersionServiceController : ApiControllerBase
    {
        private readonly IMediaVersionService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaVersionService>();

        [HttpPost]
        public void Delete([FromBody] int versionId)
        {
            _service.Delete(versionId);
        }

        [HttpPost]
        public void SaveComment([FromBody] SaveCommentRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            _service.SaveComment(request.VersionId, request.Comment);
        }

        [HttpPost]
        public void SetCurrent([FromBody] int versionId)
        {
            _service.SetCurrent(versionId);
        }

        [HttpPost]
        public IList<MediaVersion> GetDeletedVersions([FromBody] SkipTakeRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.GetDeletedVersions(request.Skip, request.Take);
        }

        [HttpPost]
        public void Undelete([FromBody] int versionId)
        {
            _service.Undelete(versionId);
        }

        [HttpPost]
        public void CleanupDeleted([FromBody] int versionId)
        {
            _service.CleanupDeleted(versionId);
        }

        public class SaveCommentRequest
        {
            [Newtonsoft.Json.JsonProperty("versionId")]
            public int VersionId;

            [Newtonsoft.Json.JsonProperty("comment")]
            public string Comment;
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
