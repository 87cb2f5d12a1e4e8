namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's MediaFormatServiceClientProxy. Formats travel with their "$type",
    /// so Store and FindFormats receive the concrete MediaFormatBase subclasses.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("mediaformatservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class MediaFormatServiceController : ApiControllerBase
    {
        private readonly IMediaFormatService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<IMediaFormatService>();

        /// <summary>
        /// The SDK reads the OriginalFormat property through the operation "get_originalformat".
        /// </summary>
        [HttpPost]
        [HttpGet]
        [ActionName("get_originalformat")]
        public OriginalFormat GetOriginalFormat()
        {
            return _service.OriginalFormat;
        }

        [HttpPost]
        public List<MediaFormatBase> Find([FromBody] MediaFormatQuery q)
        {
            Request.ValidateBodyParameterNotNull(q);
            return _service.Find(q);
        }

        [HttpPost]
        public MediaFormatBase Store([FromBody] MediaFormatBase format)
        {
            Request.ValidateBodyParameterNotNull(format);
            return _service.Store(format);
        }

        [HttpPost]
        public void Delete([FromBody] int formatId)
        {
            _service.Delete(formatId);
        }

        [HttpPost]
        public IList<MediaFormatBase> FindFormats([FromBody] IList<MediaFormatBase> templates)
        {
            Request.ValidateBodyParameterNotNull(templates);
            return _service.FindFormats(templates);
        }
    }
}
