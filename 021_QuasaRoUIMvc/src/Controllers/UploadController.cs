/*
 * Receives a file upload that may be split into numbered chunks, and stores the finished content
 * as a media item. Chunk 0 clears any saved upload content id and sets an affinity cookie. The id
 * returned by the upload service is kept in cookie storage, so later chunks pass that same id.
 * Every chunk except the last returns HTTP 200. The last chunk either stores the content as a new
 * version of an existing media item and returns it as JSON, or stores it in a vault and records
 * the item in the uploaded batch.
 */
using QuasaRo.UI.Mvc.Util;
using System;
using System.Net;
using System.Web;
using System.Web.Mvc;
using QuasaRo.UI.Mvc.Core;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Web;
using QuasaRo.Core.Common.Logging;
using Valnomex.CookieStorage;
using QuasaRo.Common.Services;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Controllers
{
    public class UploadController : ControllerBase
    {
        private IUploadService _uploadService;
            
        private IUploadService UploadService
        {
            get
            {
                // Resolves the service on first use and reuses the cached instance for the rest of
                // this controller's life.
                return _uploadService ?? (_uploadService = ServiceFactory.GetService<IUploadService>());
            }
        }
        
        [MvcAuthorize]
        [HttpPost]
        public ActionResult Upload(int? vaultId, Guid? id, int? chunk, String fileName, int? chunks, int? mediaItemId)
        {
            if (fileName == null)
            {
                throw new ArgumentNullException("fileName");
            }
            fileName = fileName.Trim();

            if (Request.Files == null || Request.Files.Count == 0)
            {
                throw new ArgumentException("No files were supplied in the POST");
            }

            // Only the first posted file is read; any others are ignored.
            HttpPostedFileBase sourceFile = Request.Files[0];

            // Missing parameters mean a single-chunk upload: chunk 0 of 1 passes 0+1 == 1 and goes
            // straight to storing.
            chunks = chunks ?? 1;
            chunk = chunk ?? 0;
            Log.Verbose(String.Format("upload: id: {0} name:{1} Vault:{2} chunk:{3}/{4}", id, fileName, vaultId ?? 0, chunk.Value, chunks.Value));
            
            var uploadId = (string)null;
            // Later chunks need the id saved by chunk 0, so chunks must start at 0 and share the
            // cookie.
            if (chunk > 0)
            {
                uploadId = UploadContentId;
                if (String.IsNullOrEmpty(uploadId))
                {
                    throw new ApplicationException("Missing upload content id when uploading chunk " + chunk);
                }
            }
            else
            {
                // Discards any id left by an earlier unfinished upload before starting a new one.
                UploadContentId = null;
                ArrAffinityUtil.SetCookie(Response);
            }

            var contentId = UploadService.UploadFileContent(sourceFile.InputStream, uploadId);
            if (uploadId == null)
            {
                UploadContentId = contentId;
                uploadId = contentId;
            }
            else if (contentId != uploadId)
            {
                throw new ApplicationException("Upload id mismatch");
            }
            // With chunks = 3, chunks 0 and 1 return 200 here; only chunk 2 (2+1 == 3) continues.
            if (chunk + 1 != chunks)
            {
                return new HttpStatusCodeResult(HttpStatusCode.OK);
            }

                
            // A media item id takes precedence, so no vault id is needed for a new version.
            if (mediaItemId.HasValue)
            {
                var newVersion = MediaContentService.StoreContentAsNewVersion(uploadId, fileName, null, mediaItemId.Value);
                Log.Verbose(String.Format("Uploaded new media version for media item {0}({1}) uploaded by {2}", newVersion.MediaItemId, newVersion.Id, newVersion.CreatedBy));

                UploadContentId = null;
                return Json(newVersion);
            }
            
            if (!vaultId.HasValue)
            {
                throw new ApplicationException("You have not specified any vault to upload the media to.");
            }

            MediaItem mediaItem = MediaContentService.StoreContentInVault(uploadId, fileName, null, vaultId.Value);
            Log.Verbose(String.Format("Uploaded mediaItem {0} uploaded by {1}", mediaItem.Id, mediaItem.AddedBy));
            
            CookieStorage<CommandLineParameters>.Current.UploadedMediaBatch.Add(mediaItem.Id);

            UploadContentId = null;
            ArrAffinityUtil.RemoveCookie(Response);
            return new HttpStatusCodeResult(HttpStatusCode.OK);
        }

        /// <summary>
        /// Kept in cookie storage so the id survives across the separate requests of one chunked
        /// upload.
        /// </summary>
        private string UploadContentId
        {
            get
            {
                return CookieStorage<CommandLineParameters>.Current.UploadContentId;
            }
            set
            {
                CookieStorage<CommandLineParameters>.Current.UploadContentId = value;
            }
        }
    }
}
