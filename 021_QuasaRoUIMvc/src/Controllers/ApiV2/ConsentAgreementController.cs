/*
 * Serves consent agreements and their files over REST-style routes under "consentagreement",
 * restricted to the AgreementsUser role and guarded by API anti-forgery validation. Each action
 * awaits IConsentAgreementService and wraps the outcome in an HttpResponseMessage. Uploading a
 * file takes several calls in order: POST {id}/file with a name, then one or more POSTs of bytes
 * to {id}/file/{fileId}, and finally a POST with an empty body to complete it. GET on that same
 * file route returns the stored bytes with headers built from the file's metadata.
 */
namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common;
    using QuasaRo.Core;
    using QuasaRo.Core.Common.Data;
    using QuasaRo.Core.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Http;
    using System.Net.Http.Headers;
    using System.Threading.Tasks;
    using System.Web.Http;
    using System.Web.Http.Description;

    /// <summary>
    /// This is the API controller for ConsentAgreement entities.
    /// </summary>
    [ApiAuthorize(QuasaRo.Common.Data.GlobalRoles.AgreementsUser)]
    [QuasaRoApiServiceRoute("consentagreement", null)]
    [ValidateApiAntiForgeryToken]
    public class ConsentAgreementController : ApiControllerBase
    {
        /// <summary>
        /// Resolved from the container when the controller instance is constructed and used by
        /// every action.
        /// </summary>
        private readonly IConsentAgreementService _consentAgreementService = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IConsentAgreementService>();

        /// <summary>
        /// Gets an existing consent agreement.
        /// </summary>
        [HttpGet]
        [QuasaRoApiServiceRoute("consentagreement", "{id}")]
        [ResponseType(typeof(ConsentAgreement))]
        public async Task<HttpResponseMessage> GetAsync(int id)
        {
            ConsentAgreement result = await _consentAgreementService.GetAsync(id);
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Gets a list of all consent agreements.
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(ConsentAgreement[]))]
        public async Task<HttpResponseMessage> ListAsync()
        {
            var result = await _consentAgreementService.ListAsync();
            // A null or empty service result is swapped for a new empty list, so the body is
            // always a JSON array rather than null.
            if (result == null || result.Count <= 0)
            {
                result = new List<ConsentAgreement>();
            }
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Creates a new consent agreement.
        /// </summary>
        [HttpPost]
        [QuasaRoApiServiceRoute("consentagreement", "")]
        [ResponseType(typeof(ConsentAgreement))]
        public async Task<HttpResponseMessage> CreateAsync([FromBody] ConsentAgreement consentAgreement)
        {
            var result = await _consentAgreementService.CreateAsync(consentAgreement);
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Updates an existing consent agreement.
        /// </summary>
        [HttpPut]
        [QuasaRoApiServiceRoute("consentagreement", "{id}")]
        [ResponseType(typeof(ConsentAgreement))]
        public async Task<HttpResponseMessage> UpdateAsync(int id, [FromBody] ConsentAgreement consentAgreement)
        {
            // A missing or unparsable body is answered with 400 and the service is never called.
            if (consentAgreement == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, "No consent agreement data was included in the body");
            }
            // The route id overwrites any Id in the body, so a body carrying Id 7 sent to
            // consentagreement/3 updates agreement 3.
            consentAgreement.Id = id;
            var result = await _consentAgreementService.UpdateAsync(consentAgreement);
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Deletes an existing consent agreement.
        /// </summary>
        [HttpDelete]
        [QuasaRoApiServiceRoute("consentagreement", "{id}")]
        public async Task<HttpResponseMessage> DeleteAsync(int id)
        {
            await _consentAgreementService.DeleteAsync(id);
            // A successful delete returns 204 with no body.
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Creates a file for an existing consent agreement.
        /// </summary>
        [HttpPost]
        [QuasaRoApiServiceRoute("consentagreement", "{id}/file")]
        [ResponseType(typeof(int))]
        public async Task<HttpResponseMessage> CreateFileAsync(int id, [FromBody] ConsentAgreementFile fileInfo)
        {
            if (fileInfo == null)
            {
                return Request.CreateResponse(HttpStatusCode.BadRequest, "No consent agreement file info was included in the body");
            }
            // Only the Name from the posted file info is passed to the service, and the service's
            // int result is returned with 200.
            var result = await _consentAgreementService.CreateConsentAgreementFileAsync(id, fileInfo.Name);
            return Request.CreateResponse(HttpStatusCode.OK, result);
        }

        /// <summary>
        /// Appends a file to an existing consent agreement file.
        /// </summary>
        [HttpPost]
        [QuasaRoApiServiceRoute("consentagreement", "{id}/file/{fileId}")]
        public async Task<HttpResponseMessage> AppendToConsentAgreementFileAsync(int id, int fileId, [FromBody] byte[] data)
        {
            // The body's length chooses the step: a non-empty byte array is appended as the next
            // chunk, while a null or zero-length body marks the file as complete.
            if (data != null && (data.Length > 0))
            {
                try
                {
                    await _consentAgreementService.AppendToConsentAgreementFileAsync(id, fileId, data);
                }
                catch (QuasaRo.Core.Lib.IO.FileTypeValidationException)
                {
                    // A chunk whose file type cannot be verified becomes an QuasaRo error
                    // instead of the raw IO exception.
                    throw new QuasaRoErrorException(QuasaRoErrorMessage.FileTypeCouldNotBeVerified);
                }
            }
            else
            {
                // Completion is reached only through an empty POST, so a client must send one
                // after its last chunk.
                await _consentAgreementService.CompleteConsentAgreementFileAsync(id, fileId);
            }
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// Gets an existing consent agreement file.
        /// </summary>
        [HttpGet]
        [QuasaRoApiServiceRoute("consentagreement", "{id}/file/{fileId}")]
        [ResponseType(typeof(byte[]))]
        public async Task<HttpResponseMessage> GetConsentAgreementFile(int id, int fileId, [FromUri] bool inline = false)
        {
            // One service call returns both the raw bytes (Data) and the file metadata (File) used
            // for the headers below.
            var data = await _consentAgreementService.GetConsentAgreementFileDataAsync(id, fileId);
            using (var memoryStream = new MemoryStream(data.Data))
            {
                // The response content is built directly from the byte array, not from the stream
                // above.
                var result = new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(data.Data) };
                // With ?inline=true the disposition is "inline" and carries no file name;
                // otherwise it is "attachment" with the stored name, so the client is offered a
                // download under that name.
                if (inline == true)
                {
                    result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("inline");
                }
                else
                {
                    result.Content.Headers.ContentDisposition = new ContentDispositionHeaderValue("attachment")
                    {
                        FileName = data.File.Name
                    };
                }
                // The content type comes from the stored file metadata, not from the request.
                result.Content.Headers.ContentType = new MediaTypeHeaderValue(data.File.ContentType);

                return result;
            }
        }

        /// <summary>
        /// Deletes an existing consent agreement file.
        /// </summary>
        [HttpDelete]
        [QuasaRoApiServiceRoute("consentagreement", "{id}/file/{fileId}")]
        public async Task<HttpResponseMessage> DeleteConsentAgreementFile(int id, int fileId)
        {
            // Both the agreement id and the file id are passed, and success returns 204.
            await _consentAgreementService.DeleteConsentAgreementFileAsync(id, fileId);
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }
    }
}
