/*
 * Helpers shared by the setup steps. Two checks tell which kind of forms membership provider the
 * setup settings select, and two overloads grant the global role with id 1 to a claim. The checks
 * read the current AuthenticationSetupSettings and open the web configuration again on every call.
 * The grant writes a role identity row and then raises a cache event.
 */
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using QuasaRo.Web;
using QuasaRo.Web.Security;
using System;
using System.Web.Security;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public static class SetupStepExtensions
    {
        public static bool IsSqlMembershipActive(this SetupStep step)
        {
            var authenticationSetupSettings = AuthenticationSetupSettings.CurrentSettings;

            // Only the exact, case-sensitive method name "Forms Authentication" counts; any other
            // selection makes both checks return false.
            if (authenticationSetupSettings.SelectedAuthenticationMethod != "Forms Authentication")
            {
                return false;
            }

            var webConfigUtil = new WebConfigUtil();
            // In both checks the provider is looked up by the name held in the setup settings, not
            // by the web.config default. A name with no matching entry gives false here.
            var defaultMembershipProvider = webConfigUtil.Membership.Providers[authenticationSetupSettings.DefaultMembershipProvider];

            return (defaultMembershipProvider != null) && WebConfigUtilExtensions.IsSqlMembershipProvider(defaultMembershipProvider.Type);
        }

        public static bool IsDefaultMembershipActive(this SetupStep step)
        {
            var authenticationSetupSettings = AuthenticationSetupSettings.CurrentSettings;

            if (authenticationSetupSettings.SelectedAuthenticationMethod != "Forms Authentication")
            {
                return false;
            }

            var webConfigUtil = new WebConfigUtil();
            var defaultMembershipProvider = webConfigUtil.Membership.Providers[authenticationSetupSettings.DefaultMembershipProvider];

            if (defaultMembershipProvider != null)
            {
                return WebConfigUtilExtensions.IsDefaultMembershipProvider(defaultMembershipProvider.Type);
            }

            // When the named provider has no web.config entry, the name alone decides: only
            // exactly "DefaultMembershipProvider" returns true.
            return Equals("DefaultMembershipProvider", authenticationSetupSettings.DefaultMembershipProvider);
        }

        /// <summary>
        /// ClaimType is not set here. The stored claim type is whatever the new descriptor holds,
        /// or empty if that is null.
        /// </summary>
        public static void MakeUserGlobalAdmin(this SetupStepBase step, string claimValue, string displayName = null)
        {
            MakeUserGlobalAdmin(step, new IdentityDescriptor()
            {
                 ClaimValue = claimValue,
                 DisplayName = displayName
            });
        }

        public static void MakeUserGlobalAdmin(this SetupStepBase step, QuasaRo.Common.Security.IClaimDescriptor descriptor)
        {
            var repository = IVObjectFactory.GetInstance<QuasaRo.Core.DataAccess.Repositories.IGlobalRoleIdentityRepository>();

            var identity = new QuasaRo.Core.Common.DbEntities.DbGlobalRoleIdentity
            {
                ClaimType = descriptor.ClaimType ?? string.Empty,
                ClaimValue = descriptor.ClaimValue,
                DisplayName = descriptor.DisplayName,
                GlobalRoleId = 1
            };

            repository.CreateOrUpdate(identity);
            // the cached global roles (the steps' IsNeeded read them) learn of the grant
            QuasaRo.Core.DataAccess.Repositories.CacheEventHub.Instance.Notify(step, QuasaRo.Core.DataAccess.Repositories.CacheEventType.GlobalRoleIdentityModified, identity);
        }

    }
}
