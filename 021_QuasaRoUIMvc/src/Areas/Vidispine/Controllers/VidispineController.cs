/*
 * Base for the Vidispine area controllers, requiring authorization through MvcAuthorize(true).
 * Each access reads the mediaStorageTypeId route value again and looks up that type's converter
 * engine in VidispineConverterEngineCache to supply the Api helper.
 */
using QuasaRo.Common;
using QuasaRo.Core.Vidispine;
using QuasaRo.UI.Mvc.Controllers;
using QuasaRo.UI.Mvc.Filters;
using QuasaRo.Vidispine.Common;

namespace QuasaRo.UI.Mvc.Areas.Vidispine.Controllers
{
    [MvcAuthorize(true)]
    public abstract class VidispineController : ControllerBase
    {
        protected int MediaStorageTypeId
        {
            get
            {
                // A missing route value yields null, which fails TryParse, so the exception
                // message then shows an empty value.
                string mediaStorageTypeId = this.Request.RequestContext.RouteData.Values["mediaStorageTypeId"]?.ToString();
                int intParsed;
                if (!int.TryParse(mediaStorageTypeId, out intParsed))
                {
                    throw new QuasaRoException("The mediaStorageTypeId route data was not set or not a number '" + mediaStorageTypeId + "'");
                }
                return intParsed;
            }
        }
        protected IApiHelper Api
        {
            get
            {
                var mediaStorageTypeIdLocal = MediaStorageTypeId;
                var vidispineConverterEngine = VidispineConverterEngineCache.GetConverterEngine(mediaStorageTypeIdLocal, ServiceFactory);
                // A null engine means the storage type has no Vidispine converter, and every
                // action calling Api fails with this exception.
                if (vidispineConverterEngine == null)
                {
                    throw new QuasaRoException($"The supplied mediaStorageTypeId '{mediaStorageTypeIdLocal}' is not a vidispine storage type.");
                }
                return vidispineConverterEngine.ApiHelper;
            }
        }
    }
}
