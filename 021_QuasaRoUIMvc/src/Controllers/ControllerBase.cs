using System.Linq;
using System.Net;
using System.Web.Mvc;
using QuasaRo.Client;
using QuasaRo.Common.Data;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Common.Services;
using QuasaRo.Core.Common.Logging;
using QuasaRo.Core.Common.Security;
using QuasaRo.Core.DataAccess;
using QuasaRo.Core.Util;
using QuasaRo.UI.Mvc.Models;
using QuasaRo.UI.Mvc.Models.Cache;
using QuasaRo.UI.Mvc.Resources;
using Newtonsoft.Json;

namespace QuasaRo.UI.Mvc.Controllers
{
    /// <summary>
    /// Base of the UI's MVC controllers. Services come from the service factory (by default the
    /// current user's in-process client), so each call runs as the signed-in user.
    /// </summary>
    public abstract class ControllerBase : Controller
    {
        protected readonly ILog Log;

        private IServiceFactory _serviceFactory;
        private QuasaRo.Client.Client _client;
        private QuasaRo.Client.Client _sdkClient;
        private ClientCache _cache;
        private IDbApplicationSettingsHelper _dbApplicationSettingsHelper;

        protected ControllerBase()
            : this(null)
        {
        }

        protected ControllerBase(IServiceFactory serviceFactory)
        {
            Log = LogManager.GetLogger(GetType());
            _serviceFactory = serviceFactory;
        }

        /// <summary>
        /// The current user's client.
        /// </summary>
        public QuasaRo.Client.Client Client => _client ?? (_client = ClientFactory.GetCurrentUserClient());

        /// <summary>
        /// The client of the SDK identity (administrator rights).
        /// </summary>
        public QuasaRo.Client.Client SdkClient => _sdkClient ?? (_sdkClient = ClientFactory.GetSdkClient());

        public IServiceFactory ServiceFactory => _serviceFactory ?? (_serviceFactory = new ClientFactory());

        public IDbApplicationSettingsHelper DbApplicationSettingsHelper =>
            _dbApplicationSettingsHelper ?? (_dbApplicationSettingsHelper = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>());

        public IMetadataDefinitionCache MetadataDefinitionCache => IVObjectFactory.GetInstance<IMetadataDefinitionCache>();

        public ClientCache Cache => _cache ?? (_cache = new ClientCache(this));

        /// <summary>
        /// The signed-in user of this request.
        /// </summary>
        public IUser AuthenticatedUser => IvSecurity.CurrentUser;

        public QuasaRo.Core.Common.Services.IMediaService MediaService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaService>();

        public QuasaRo.Core.Common.Services.IMediaContentService MediaContentService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaContentService>();

        public QuasaRo.Core.Common.Services.IMediaFormatService MediaFormatService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaFormatService>();

        public QuasaRo.Core.Common.Services.IMediaVersionService MediaVersionService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaVersionService>();

        public QuasaRo.Core.Common.Services.IMediaStorageService MediaStorageService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMediaStorageService>();

        public QuasaRo.Core.Common.Services.IVaultService VaultService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IVaultService>();

        public QuasaRo.Core.Common.Services.IMetadataDefinitionService MetadataDefinitionService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IMetadataDefinitionService>();

        public QuasaRo.Core.Common.Services.IClientIdentityService ClientIdentityService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IClientIdentityService>();

        public QuasaRo.Core.Common.Services.IAssetService AssetService => ServiceFactory.GetService<QuasaRo.Core.Common.Services.IAssetService>();

        public ICollectionService CollectionService => ServiceFactory.GetService<ICollectionService>();

        public ICategoryService CategoryService => ServiceFactory.GetService<ICategoryService>();

        public IAgreementService AgreementService => ServiceFactory.GetService<IAgreementService>();

        public IGlobalRoleIdentityService GlobalRoleIdentityService => ServiceFactory.GetService<IGlobalRoleIdentityService>();

        /// <summary>
        /// Texts of the global resource classes (App_GlobalResources).
        /// </summary>
        public IResourceProvider ResourceProvider => IVObjectFactory.GetInstance<IResourceProvider>();

        /// <summary>
        /// 204 No Content.
        /// </summary>
        protected ActionResult NoContent()
        {
            return new HttpStatusCodeResult(HttpStatusCode.NoContent);
        }

        /// <summary>
        /// The value as JSON written by Json.NET (MVC's Json() uses JavaScriptSerializer).
        /// </summary>
        protected JsonResult Json2(object value)
        {
            return new Json2Result { Data = value };
        }

        /// <summary>
        /// A JsonResult written with Json.NET.
        /// </summary>
        private class Json2Result : JsonResult
        {
            public override void ExecuteResult(ControllerContext context)
            {
                var response = context.HttpContext.Response;
                response.ContentType = string.IsNullOrEmpty(ContentType) ? "application/json" : ContentType;
                if (Data != null)
                {
                    response.Write(JsonConvert.SerializeObject(Data));
                }
            }
        }

        /// <summary>
        /// Fills the model's vault list with the vaults the current user can see.
        /// </summary>
        protected void PopulateVaultListModel(IVaultListModel model)
        {
            model.Vaults = Client.Query<Vault>().ToList();
        }
    }
}
