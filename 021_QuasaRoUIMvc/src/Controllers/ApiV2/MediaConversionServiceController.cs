namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaConversionServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediaconversionservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaConversionServiceController : ApiControllerBase
    {
        private readonly IMediaConversionService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaConversionService>();

        [HttpPost]
        public IList<MediaContentReference> GetMediaContentReferences([FromBody] int mediaItemId)
        {
            return _service.GetMediaContentReferences(mediaItemId);
        }

        [HttpPost]
        public void InvalidateConversion([FromBody] MediaFormatsRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            _service.InvalidateConversion(request.MediaItemId, request.MediaFormats);
        }

        [HttpPost]
        public void ClearMediaInformation([FromBody] MediaFormatsRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            _service.ClearMediaInformation(request.MediaItemId, request.MediaFormats);
        }

        /// <summary>
        /// The body of InvalidateConversion and ClearMediaInformation: "mediaItemId" and "mediaFormats".
        /// </summary>
        public class MediaFormatsRequest
        {
            [Newtonsoft.Json.JsonProperty("mediaItemId")]
            public int MediaItemId;

            [Newtonsoft.Json.JsonProperty("mediaFormats")]
            public int[] MediaFormats;
        }
    }
}
