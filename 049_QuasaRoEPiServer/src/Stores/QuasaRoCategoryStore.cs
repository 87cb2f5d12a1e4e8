/*
 * REST store that answers a GET with whatever the category service returns for the current user's
 * client, as JSON, with no filtering or paging.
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
            var client = ClientFactory.GetCurrentUserClient();
            var categoryService = client.CreateChannel<ICategoryService>();
            var categories = categoryService.GetCategories();

            return new JsonResult
            {
                Data = categories,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }
}
