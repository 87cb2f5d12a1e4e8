namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Net.Http;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaContentServiceClientProxy. Auxiliary content has its own
    /// routes: "auxiliarycontent/{versionId}/{key}" (POST stores, DELETE deletes) and
    /// "auxiliarycontent/{versionId}" (GET lists).
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediacontentservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaContentServiceController : ApiControllerBase
    {
        private const string ContentTypePropertyName = "contentType";
        private const string ApiVersionParameterName = "v";

        private readonly IMediaContentService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaContentService>();

        [HttpPost]
        public string CreateZipArchive([FromBody] CreateZipArchiveRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.CreateZipArchive(request.MediaItemIds, request.MediaFormatId);
        }

        [HttpPost]
        public MediaItem StoreContentInVault([FromBody] StoreContentRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.StoreContentInVault(request.UploadFileId, request.Filename, request.ContentType, request.VaultId);
        }

        [HttpPost]
        public MediaVersion StoreContentAsNewVersion([FromBody] StoreContentRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            return _service.StoreContentAsNewVersion(request.UploadFileId, request.Filename, request.ContentType, request.MediaItemId);
        }

        /// <summary>
        /// The SDK sends either a whole "publishInfo" or only its "publishIdentifier".
        /// </summary>
        [HttpPost]
        public string PublishMedia([FromBody] PublishMediaRequest request)
        {
            Request.ValidateBodyParameterNotNull(request);
            var publishInfo = request.PublishInfo ?? new PublishInfo { PublishIdentifier = request.PublishIdentifier };
            return _service.PublishMedia(request.MediaContentReferenceId, publishInfo);
        }

        /// <summary>
        /// The body is the content's data; the query string holds "contentType" and the content's
        /// other properties.
        /// </summary>
        [HttpPost]
        [QuasaRoApiServiceRoute("mediacontentservice", "auxiliarycontent/{versionId}/{key}")]
        public void StoreAuxiliaryContent(int versionId, string key, [FromBody] byte[] data)
        {
            var content = new AuxiliaryContent { Key = key, Data = data };
            foreach (var pair in Request.GetQueryNameValuePairs().Where(p => p.Key != ApiVersionParameterName))
            {
                if (pair.Key == ContentTypePropertyName)
                {
                    content.ContentType = pair.Value;
                }
                else
                {
                    content.Properties[pair.Key] = pair.Value;
                }
            }
            _service.StoreAuxiliaryContent(versionId, content);
        }

        [HttpGet]
        [QuasaRoApiServiceRoute("mediacontentservice", "auxiliarycontent/{versionId}")]
        public IList<AuxiliaryContentInfo> ListAuxiliaryContent(int versionId, string uriBase = null)
        {
            return _service.ListAuxiliaryContent(versionId, uriBase == null ? null : new Uri(uriBase));
        }

        [HttpDelete]
        [QuasaRoApiServiceRoute("mediacontentservice", "auxiliarycontent/{versionId}/{key}")]
        public void DeleteAuxiliaryContent(int versionId, string key)
        {
            _service.DeleteAuxiliaryContent(versionId, key);
        }

        public class CreateZipArchiveRequest
        {
            [Newtonsoft.Json.JsonProperty("mediaItemIds")]
            public int[] MediaItemIds;

            [Newtonsoft.Json.JsonProperty("mediaFormatId")]
            public int MediaFormatId;
        }

        /// <summary>
        /// StoreContentInVault sends "vaultId", StoreContentAsNewVersion "mediaItemId".
        /// </summary>
        public class StoreContentRequest
        {
            [Newtonsoft.Json.JsonProperty("uploadFileId")]
            public string UploadFileId;

            [Newtonsoft.Json.JsonProperty("filename")]
            public string Filename;

            [Newtonsoft.Json.JsonProperty("contentType")]
            public string ContentType;

            [Newtonsoft.Json.JsonProperty("vaultId")]
            public int VaultId;

            [Newtonsoft.Json.JsonProperty("mediaItemId")]
            public int MediaItemId;
        }

        public class PublishMediaRequest
        {
            [Newtonsoft.Json.JsonProperty("mediaContentReferenceId")]
            public string MediaContentReferenceId;

            [Newtonsoft.Json.JsonProperty("publishIdentifier")]
            public string PublishIdentifier;

            [Newtonsoft.Json.JsonProperty("publishInfo")]
            public PublishInfo PublishInfo;
        }
    }
}
