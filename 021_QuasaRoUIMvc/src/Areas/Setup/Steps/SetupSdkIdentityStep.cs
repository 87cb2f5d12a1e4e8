/*
 * Creates the SDK client identity once, from a password entered during setup, and stores only a
 * hash of that password. IsNeeded asks the application cache whether an identity with the fixed id
 * already exists. PerformStep writes a new record through the client identity repository and then
 * notifies the cache.
 */
using QuasaRo.Core.Common.Services;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.DataAccess.Repositories;
using QuasaRo.Core.Service;
using QuasaRo.Core.Service.Util;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class SetupSdkIdentityStep : SetupStep
    {
        public const string SdkKeyId = "iv4sdk";
        public SetupSdkIdentityStep()
        {
            // Turns reconfiguration off for this step; the base class default is true.
            this.IsReConfigurable = false;
        }

        public override bool IsNeeded()
        {
            return IVObjectFactory
                .GetInstance<IApplicationInstanceCache>()
                .GetClientIdentity(SdkKeyId) == null;
        }

        public override void PerformStep(Controller controller, SetupModel model)
        {
            // A blank or whitespace-only password adds an error under the SdkUserPassword key and
            // returns before anything is written.
            if(string.IsNullOrWhiteSpace(model.SdkUserPassword))
            {
                controller.ModelState.AddModelError(nameof(model.SdkUserPassword), "Sdk user password is required");
                return;
            }
            var clientIdentityRepository = IVObjectFactory.GetInstance<IClientIdentityRepository>();
            var clientIdentity = new DbClientIdentity()
            {
                Id = SdkKeyId,
                PasswordHash = PasswordUtil.CreateHash(model.SdkUserPassword),
                AllowImpersonate = true,
                ApplicationName = "QuasaRo",
                Author = "Valnomex AB",
            };
            clientIdentityRepository.Create(clientIdentity);
            // as ClientIdentityService.Create does: the cached client identities (IsNeeded read them) learn of it
            CacheEventHub.Instance.Notify(this, CacheEventType.ClientIdentityCreated, clientIdentity.Id);
        }
    }
}
