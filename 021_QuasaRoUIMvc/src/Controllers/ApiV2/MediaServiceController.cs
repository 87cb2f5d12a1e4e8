namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediaservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaServiceController : ApiControllerBase
    {
        private readonly IMediaService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaService>();

        [HttpPost]
        public List<MediaItem> Find([FromBody] MediaItemQuery query)
        {
            Request.ValidateBodyParameterNotNull(query);
            return _service.Find(query);
        }

        [HttpPost]
        public void Save([FromBody] SaveRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            _service.Save(request.MediaItems, request.SaveOptions);
        }

        [HttpPost]
        public void DeleteMediaItem([FromBody] int mediaItemId)
        {
            _service.DeleteMediaItem(mediaItemId);
        }

        [HttpPost]
        public MediaItemPopulationQuery PreparePopulateQuery([FromBody] MediaItemPopulationQuery q)
        {
            Request.ValidateBodyParameterNotNull(q);
            return _service.PreparePopulateQuery(q);
        }

        [HttpPost]
        public void EnsurePublishingSource([FromBody] string publishingSourceIdentifier)
        {
            Request.ValidateBodyParameterNotNull(publishingSourceIdentifier);
            _service.EnsurePublishingSource(publishingSourceIdentifier);
        }

        [HttpPost]
        public void DeleteMediaItems([FromBody] List<int> mediaItemIds)
        {
            Request.ValidateBodyParameterNotNull(mediaItemIds);
            _service.DeleteMediaItems(mediaItemIds);
        }

        [HttpPost]
        public void QueueForCleanup([FromBody] int id)
        {
            _service.QueueForCleanup(id);
        }

        [HttpPost]
        public IList<MediaItem> GetDeletedMedia([FromBody] SkipTakeRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.GetDeletedMedia(request.Skip, request.Take);
        }

        [HttpPost]
        public void UndeleteMedia([FromBody] int id)
        {
            _service.UndeleteMedia(id);
        }

        public class SaveRequest
        {
            [Newtonsoft.Json.JsonProperty("mediaItems")]
            public IList<MediaItem> MediaItems;

            [Newtonsoft.Json.JsonProperty("saveOptions")]
            public MediaServiceSaveOptions SaveOptions;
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
