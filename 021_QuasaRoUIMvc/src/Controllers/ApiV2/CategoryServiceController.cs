namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Data.Query;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    /// <summary>
    /// Server side of the SDK's CategoryServiceClientProxy: one action per ICategoryService operation.
    /// </summary>
    [ApiAuthorize]
    [QuasaRoApiServiceRoute("categoryservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class CategoryServiceController : ApiControllerBase
    {
        private readonly ICategoryService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<ICategoryService>();

        [HttpPost]
        [HttpGet]
        public IList<Category> GetCategories()
        {
            return _service.GetCategories();
        }

        [HttpPost]
        public IList<Category> Find([FromBody] CategoryQuery q)
        {
            Request.ValidateBodyParameterNotNull(q);
            return _service.Find(q);
        }

        [HttpPost]
        public Category Save([FromBody] Category category)
        {
            Request.ValidateBodyParameterNotNull(category);
            return _service.Save(category);
        }

        [HttpPost]
        public void Delete([FromBody] int categoryId)
        {
            _service.Delete(categoryId);
        }
    }
}
