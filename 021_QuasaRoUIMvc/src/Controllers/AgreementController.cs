/*
 * Serves the agreement screens for users with the AgreementsUser role: a filtered list partial, a
 * create/edit dialog, saving with file uploads, deleting agreements or single files, and
 * downloading a stored file. Save reads every posted file fully into memory and runs it through
 * two validators held as instance fields. It then wraps each file as an AgreementFile, attaches
 * the list to the posted agreement and hands it to AgreementService. Delete actions check their
 * ids here and throw ArgumentException before the service is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web;
using System.Web.Hosting;
using System.Web.Mvc;
using QuasaRo.Common;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;
using QuasaRo.Core;
using QuasaRo.Core.Common.Extensions.DependencyInjection;
using QuasaRo.Core.Lib.IO;
using QuasaRo.UI.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;

namespace QuasaRo.UI.Mvc.Controllers
{
    [MvcAuthorize(GlobalRoles.AgreementsUser)]
    public class AgreementController : ControllerBase
    {
        /// <summary>
        /// Composite of the four format validators; ValidateFile inspects the bytes and returns the
        /// name that is stored, or throws FileTypeValidationException.
        /// </summary>
        private readonly FileTypeValidator _agreementsFileTypeValidator =
            new FileTypeValidator(
                new PdfFileTypeValidator(),
                new JpegFileTypeValidator(),
                new PngFileTypeValidator(),
                new DocxFileTypeValidator()
            );

        /// <summary>
        /// Resolved from the application-wide provider when the controller is constructed;
        /// GetRequiredService throws if no IAllowedFileCheckHelper is registered.
        /// </summary>
        private readonly IAllowedFileCheckHelper _allowedFileCheckHelper = QuasaRoHostUtil.Services.GetRequiredService<IAllowedFileCheckHelper>();

        public ActionResult GetAgreementList(AgreementQuery query, int[] selectedAgreementIds)
        {
            // The selected ids are passed through unchanged so the partial can mark those
            // agreements among the query results.
            var model = new Models.AgreementListModel
            {
                SelectedAgreementIds = selectedAgreementIds,
                Agreements = AgreementService.Find(query)
            };

            return PartialView("_agreementList", model);
        }

        public ActionResult CreateOrEdit(int? agreementId)
        {
            // Keys are the enum's integer values and texts come from resources named "LegalBasis"
            // plus the member name, so a member Foo reads the "LegalBasisFoo" entry.
            var model = new Models.CreateOrEditAgreementModel
            {
                //create dictionary of legal basis -> localized text
                LegalBasisDictionary =
                    Enum.GetValues(typeof(LegalBasis)).Cast<LegalBasis>()
                        .ToDictionary(t => (int)t,
                                      t =>
                                      global::Resources.AgreementDialog.ResourceManager.GetString(
                                                                                          String.Format("LegalBasis{0}", t)))
            };

            // A null id means create, so model.Agreement stays unset and the dialog opens empty.
            if (agreementId != null) //edit
            {
                model.Agreement = AgreementService.GetById((int)agreementId);
            }

            return PartialView(model);
        }

        [HttpPost]
        [ValidateInput(true)]
        [ValidateAntiForgeryToken]
        public ActionResult Save(Models.CreateOrEditAgreementModel model)
        {
            try
            {
                var fileList = new List<AgreementFile>();
                // Walks the posted files by index.
                for (var i = 0; i < Request.Files.Count; i++)
                {
                    var file = Request.Files[i];
                    if (file != null)
                    {
                        using (var binaryReader = new BinaryReader(file.InputStream))
                        {
                            // Reads exactly ContentLength bytes, so the whole upload is held in
                            // memory before validation.
                            var fileData = binaryReader.ReadBytes(file.ContentLength);
                            string fileName = file.FileName;
                            // The name and content type are checked first, then the bytes against
                            // the allowed formats; the second call's returned name replaces the
                            // uploaded one.
                            try
                            {
                                _allowedFileCheckHelper.ValidateFile(fileName, file.ContentType);
                                fileName = _agreementsFileTypeValidator.ValidateFile(fileName, fileData);
                            }
                            catch (FileTypeValidationException)
                            {
                                // Either validator's rejection becomes InvalidFile carrying the
                                // uploaded name, since the reassignment has not happened yet.
                                throw new QuasaRoErrorException(QuasaRoErrorMessage.InvalidFile, fileName);
                            }

                            // Each file gets a fresh Guid and the posted agreement's id.
                            var agreementFile = new AgreementFile
                                                {
                                                    Id = Guid.NewGuid(),
                                                    AgreementId = model.Agreement.Id,
                                                    Data = fileData,
                                                    FileName = fileName
                                                };
                            fileList.Add(agreementFile);
                        }
                    }
                }

                // The agreement's file list is replaced with only the files uploaded in this
                // request.
                model.Agreement.AgreementFiles = fileList;
                var agreement = AgreementService.Save(model.Agreement);
                var message = global::Resources.AgreementDialog.AgreementCreatedMessage;
                // Returns the agreement as the service saved it, together with the localized
                // confirmation message.
                return Json(new { agreement, message });
            }
            catch (QuasaRoErrorException)
            {
                // Domain errors, including InvalidFile above, propagate unchanged.
                throw;
            }
            catch (Exception ex)
            {
                // Any other failure is rethrown as GeneralError with the original message.
                throw new QuasaRoErrorException(QuasaRoErrorMessage.GeneralError, ex.Message);
            }
        }

        /// <summary>
        /// Only positive ids reach the service; null, zero or negative ids throw ArgumentException.
        /// </summary>
        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult Delete(int? agreementId)
        {
            // Null or zero agreement ids are handled by the service code the same as not having an agreement applied to the media item/user.
            if (agreementId != null && agreementId > 0)
            {
                AgreementService.Delete((int)agreementId);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.AgreementController_Delete_Delete_agreement_failed__invalid_agreementId, "agreementId");
            }
            return NoContent();
        }

        [HttpPost]
        [ValidateMvcApiAntiForgeryToken]
        public ActionResult DeleteAgreementFile(Guid? agreementFileId, int agreementId)
        {
            // Rejects a null or empty Guid; agreementId is passed along without a check.
            if (agreementFileId != null && agreementFileId != Guid.Empty)
            {
                AgreementService.DeleteAgreementFile((Guid)agreementFileId, agreementId);
            }
            else
            {
                throw new ArgumentException(Properties.Resources.AgreementController_Delete_Delete_agreement_file_failed__invalid_agreementId, "agreementFileId");
            }

            return NoContent();
        }

        /// <summary>
        /// Sends the stored bytes as a file, with the MIME type inferred from the file name's
        /// extension.
        /// </summary>
        public ActionResult Download(Guid agreementFileId)
        {
            var file = AgreementService.GetAgreementFile(agreementFileId);

            // The header value comes from the library helper with the stored file name; the first
            // argument is passed as false.
            var contentDisposition = Lib.Web.Http.HttpUtility.GenerateContentDispositionValue(false, file.FileName);
            Response.AppendHeader("Content-Disposition", contentDisposition);

            return new FileStreamResult(new MemoryStream(file.Data), MimeMapping.GetMimeMapping(file.FileName));
        }

        public ActionResult Settings()
        {
            return View();
        }
    }
}
