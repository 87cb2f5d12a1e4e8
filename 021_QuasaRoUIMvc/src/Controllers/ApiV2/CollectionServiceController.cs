/*
 * Exposes collection operations as Web API actions, each handing its input straight to an
 * ICollectionService obtained from the StructureMap object factory. Actions are routed by name
 * under "collectionservice". Callers need a valid API anti-forgery token. Actions that take a body
 * check the body parameter with ValidateBodyParameterNotNull before calling the service.
 */
namespace QuasaRo.UI.Mvc.Controllers.ApiV2
{
    using QuasaRo.Common;
    using QuasaRo.Common.Data;
    using QuasaRo.Common.Services;
    using QuasaRo.UI.Mvc.Filters;
    using System.Collections.Generic;
    using System.Web.Http;

    [ApiAuthorize(GlobalRoles.None)]
    [QuasaRoApiServiceRoute("collectionservice", "{action}")]
    [ValidateApiAntiForgeryToken]
    public class CollectionServiceController : ApiControllerBase
    {
        /// <summary>
        /// Resolved from the container in the field initializer, so each controller instance gets
        /// its service when it is constructed rather than through a constructor parameter.
        /// </summary>
        private readonly ICollectionService _service = QuasaRo.Common.Lib.StructureMap.IVObjectFactory.GetInstance<ICollectionService>();

        [HttpPost]
        public Collection Save([FromBody] Collection collection)
        {
            Request.ValidateBodyParameterNotNull(collection);
            return _service.Save(collection);
        }
        [HttpPost]
        public void Delete([FromBody] int id)
        {
            Request.ValidateBodyParameterNotNull(id);
            _service.Delete(id);
        }
        /// <summary>
        /// GetAll is the only action here that also answers GET, and it takes no body.
        /// </summary>
        [HttpPost]
        [HttpGet]
        public IList<Collection> GetAll()
        {
            return _service.GetAll();
        }
        [HttpPost]
        public Collection GetById([FromBody] int id)
        {
            Request.ValidateBodyParameterNotNull(id);
            return _service.GetById(id);
        }

        /// <summary>
        /// The collection id and the media item id array are passed to the service unchanged, with
        /// no checks on the ids themselves.
        /// </summary>
        [HttpPost]
        public void AddItemsToCollection([FromBody] ItemsToCollectionRequest itemsToCollectionRequest)
        {
            Request.ValidateBodyParameterNotNull(itemsToCollectionRequest);
            _service.AddItemsToCollection(itemsToCollectionRequest.CollectionId, itemsToCollectionRequest.MediaItemIds);
        }

        [HttpPost]
        public void RemoveItemsFromCollection([FromBody] ItemsToCollectionRequest itemsToCollectionRequest)
        {
            Request.ValidateBodyParameterNotNull(itemsToCollectionRequest);
            _service.RemoveItemsFromCollection(itemsToCollectionRequest.CollectionId, itemsToCollectionRequest.MediaItemIds);
        }

        /// <summary>
        /// Shared body shape for adding and removing items: JSON such as
        /// {"collectionId":5,"mediaItemIds":[1,2]} binds to these public fields through the
        /// JsonProperty names.
        /// </summary>
        public class ItemsToCollectionRequest
        {
            [Newtonsoft.Json.JsonProperty("collectionId")]
            public int CollectionId;

            [Newtonsoft.Json.JsonProperty("mediaItemIds")]
            public int[] MediaItemIds;
        }
    }
}
