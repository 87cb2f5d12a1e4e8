namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Threading.Tasks;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's UploadServiceClientProxy: the file's bytes come as the raw request
    /// body (application/octet-stream) to "upload/" or, to append to an upload, "upload/{uploadFileId}".
    /// </summary>
    [ApiAuthorize]
    [ValidateApiAntiForgeryToken]
    public class UploadServiceController : ApiControllerBase
    {
        private readonly IUploadService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IUploadService>();

        [HttpPost]
        [QuasaRoApiServiceRoute("uploadservice", "upload/{uploadFileId?}")]
        public async Task<string> UploadFileContent(string uploadFileId = null)
        {
            using (var content = await Request.Content.ReadAsStreamAsync())
            {
                return _service.UploadFileContent(content, string.IsNullOrEmpty(uploadFileId) ? null : uploadFileId);
            }
        }
    }
}
