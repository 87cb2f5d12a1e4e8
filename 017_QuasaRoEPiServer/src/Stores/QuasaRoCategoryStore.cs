/*
 * Returns the categories that the QuasaRo category service gives the current user's client, as
 * JSON over GET.
 */
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Services;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasarocategorystore")]
    public class QuasaRoCategoryStore : RestControllerBase
    {
        [HttpGet]
        public JsonResult Get()
        {
            // Uses the current user's client, so the answer depends on who is calling.
            Client.Client client = ClientFactory.GetCurrentUserClient();
            ICategoryService service = client.CreateChannel<ICategoryService>();
            var categories = service.GetCategories();
            return new JsonResult
            {
                Data = categories,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }
}
