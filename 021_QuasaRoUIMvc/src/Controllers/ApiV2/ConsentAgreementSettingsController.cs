/*
 * Exposes an administrator-only Web API for consent agreement settings, per-type mail templates,
 * default templates by language and GDPR consent report data. Each action hands its input to a
 * service resolved from the object container and wraps the result in a response. Read actions
 * return 200 with the payload, and update actions return 204 once the save completes.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Description;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Data;
using QuasaRo.Core.Common.Services;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service.Jobs;
using QuasaRo.Core.Service.Util;
using QuasaRo.UI.Mvc.Filters;

namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    /// <summary>
    /// These attributes apply to every action in the class, so each endpoint requires the
    /// administrator role and an anti-forgery token.
    /// </summary>
    [ApiAuthorize(GlobalRoles.Administrator)]
    [QuasaRoApiServiceRoute("consentagreementsettings")]
    [ValidateApiAntiForgeryToken]
    public class ConsentAgreementSettingsController : ApiControllerBase
    {

        /// <summary>
        /// Resolved from the object container when the controller is created, not passed in through
        /// the constructor.
        /// </summary>
        private readonly IConsentSettingsService _consentSettingsService = IVObjectFactory.GetInstance<IConsentSettingsService>();

        /// <summary>
        /// Has no parameters because the service above is resolved directly from the container.
        /// </summary>
        public ConsentAgreementSettingsController() : base(null, null)
        {
        }

        #region public endpoints

        [HttpGet]
        [ResponseType(typeof(ConsentAgreementSettings))]
        public HttpResponseMessage Get()
        {
            // Load or initialize settings
            var settings = _consentSettingsService.GetSettings();

            return Request.CreateResponse(HttpStatusCode.OK, settings);
        }

        /// <summary>
        /// The body is passed to the service unchanged, and 204 is returned only after the awaited
        /// save finishes without throwing.
        /// </summary>
        [HttpPut]
        public async Task<HttpResponseMessage> UpdateAsync([FromBody] ConsentAgreementSettings consentAgreementSettings)
        {
            // Update settings
            await _consentSettingsService.SaveSettingsAsync(consentAgreementSettings);

            // Return 
            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        #endregion

        #region mail templates

        /// <summary>
        /// The type is bound from the route segment as an enum value, so one action serves every
        /// template type.
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(ConsentAgreementMailTemplate))]
        [QuasaRoApiServiceRoute("consentagreementsettings/mailtemplate", "{type}")]
        public HttpResponseMessage GetMailTemplate(ConsentAgreementMailTemplateTypes type)
        {
            // Call service
            var template = _consentSettingsService.GetMailTemplate(type);

            return Request.CreateResponse(HttpStatusCode.OK, template);
        }

        /// <summary>
        /// The type comes from the route and the template from the body, and both go to the same
        /// save call.
        /// </summary>
        [HttpPut]
        [QuasaRoApiServiceRoute("consentagreementsettings/mailtemplate", "{type}")]
        public async Task<HttpResponseMessage> PutMailTemplateAsync(ConsentAgreementMailTemplateTypes type, [FromBody] ConsentAgreementMailTemplate template)
        {
            // Call service
            await _consentSettingsService.SaveMailTemplateAsync(type, template);

            return Request.CreateResponse(HttpStatusCode.NoContent);
        }

        #endregion

        #region mail template defaults

        /// <summary>
        /// Both route values go to the service unchanged; this action does not check the language.
        /// </summary>
        [HttpGet]
        [ResponseType(typeof(ConsentAgreementMailTemplate))]
        [QuasaRoApiServiceRoute("consentagreementsettings/defaultmailtemplate", "{type}/{lang}")]
        public HttpResponseMessage GetDefaultMailTemplate(ConsentAgreementMailTemplateTypes type, string lang)
        {
            // Call service
            var template = _consentSettingsService.GetDefaultMailTemplate(type, lang);

            return Request.CreateResponse(HttpStatusCode.OK, template);
        }

        #endregion

        #region data for Report for GDPR

        [HttpGet]
        [ResponseType(typeof(ConsentReportData))]
        [QuasaRoApiServiceRoute("consentagreementsettings/dump", "consentreportdata")]
        public async Task<HttpResponseMessage> GetConsentReportDataAsync()
        {
            ThrowUnlessRole(GlobalRoles.Administrator, null);
            // Call service
            var consentReportHelper = new ConsentReportHelper(IVObjectFactory.GetInstance<IApplicationInstanceCache>(),
                IVObjectFactory.GetInstance<IMediaItemRepository>());
            // A new helper is built for each request from container instances, and its generated
            // data is returned with 200.
            var consentReportData = await consentReportHelper.GenerateConsentReportDataAsync();

            return Request.CreateResponse(HttpStatusCode.OK, consentReportData);
        }

        #endregion
    }
}
