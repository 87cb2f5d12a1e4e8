/*
 * Grants the global administrator role to the SDK client identity whose id is
 * SetupSdkIdentityStep.SdkKeyId; this step has no view of its own.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.Common.Services;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class SetupMakeSdkIdentityGlobalAdminStep : SetupStep
    {
        public SetupMakeSdkIdentityGlobalAdminStep()
        {
            this.HasView = false;
        }
        public override bool IsNeeded()
        {
            // The roles are looked up for a throwaway user that carries only that identity. The
            // step is needed whenever the result is anything other than exactly Administrator.
            var roles = IVObjectFactory.GetInstance<IApplicationInstanceCache>().GlobalRoleHelper.GetRolesForUser(new QuasaRo.Common.Data.User()
            {
                Identities = { SetupSdkIdentityStep.SdkKeyId }
            });
            return roles != QuasaRo.Common.Data.GlobalRoles.Administrator;
        }

        public override void PerformStep(Controller controller, SetupModel model)
        {
            this.MakeUserGlobalAdmin(SetupSdkIdentityStep.SdkKeyId);
        }
    }
}
