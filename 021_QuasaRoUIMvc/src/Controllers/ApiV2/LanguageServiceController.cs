namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's LanguageServiceClientProxy.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("languageservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class LanguageServiceController : ApiControllerBase
    {
        private readonly ILanguageService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<ILanguageService>();

        [HttpPost]
        [HttpGet]
        public IList<Language> GetAllLanguages()
        {
            return _service.GetAllLanguages();
        }

        [HttpPost]
        public Language Create([FromBody] string languageCode)
        {
            Request.ValidateBodyParameterNotNull(languageCode);
            return _service.Create(languageCode);
        }

        [HttpPost]
        public void Delete([FromBody] int id)
        {
            _service.Delete(id);
        }
    }
}
