/*
 * Builds the forms-authentication setup model from the web.config membership and role manager
 * sections, and saves the user's choices. CreateModel lists the configured provider names for each
 * section. It appends a default name when no entry's type is recognised as the default provider.
 * It also parses the stored membership connection string into a connection model. PerformStep
 * writes the selected method, both provider names and the connection string back into the
 * authentication setup settings, then saves them in one call.
 */
using QuasaRo.UI.Mvc.Areas.Setup.Models;
using System.Collections.Generic;
using System.Configuration;
using System.Web.Mvc;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class ConfigureFormsAuthenticationStep : ConfigureFormsAuthBaseStep
    {
        /// <summary>
        /// Offered as an extra list entry when no configured membership provider has the default
        /// type; in this step it is only added to the list, never registered.
        /// </summary>
        internal const string DefaultMembershipProviderName = "DefaultMembershipProvider";
        internal const string DefaultRoleProviderName = "DefaultRoleProvider";

        public override SetupModel CreateModel()
        {
            var model = base.CreateModel();
            var config = new WebConfigUtil();

            // A missing membership section leaves MembershipProvider and
            // AvailableMembershipProviders as base.CreateModel returned them.
            if (config.Membership != null)
            {
                var hasDefaultMembershipProvider = false;

                model.MembershipProvider = config.Membership.DefaultProvider;
                var providers = new List<string>();
                foreach (ProviderSettings providerSettings in config.Membership.Providers)
                {
                    providers.Add(providerSettings.Name);
                    // Detection goes by provider type, not name. Providers "A" (custom type) and
                    // "B" (default type) give ["A", "B"]; "A" alone gives ["A",
                    // "DefaultMembershipProvider"].
                    if (providerSettings.Type.IsDefaultMembershipProvider())
                    {
                        hasDefaultMembershipProvider = true;
                    }
                }
                if (!hasDefaultMembershipProvider)
                {
                    providers.Add(DefaultMembershipProviderName);
                }

                model.AvailableMembershipProviders = providers;
            }

            // Same pattern as membership: a missing role manager section leaves the role fields
            // untouched.
            if (config.RoleManager != null)
            {
                var hasDefaultRoleProvider = false;

                model.RoleManagerProvider = config.RoleManager.DefaultProvider;
                var providers = new List<string>();
                foreach (ProviderSettings providerSettings in config.RoleManager.Providers)
                {
                    providers.Add(providerSettings.Name);
                    if (providerSettings.Type.IsDefaultRoleProvider())
                    {
                        hasDefaultRoleProvider = true;
                    }
                }
                if (!hasDefaultRoleProvider)
                {
                    providers.Add(DefaultRoleProviderName);
                }

                model.AvailableRoleManagerProviders = providers;
            }

            var settings = AuthenticationSetupSettings.CurrentSettings;

            // The connection details come from the saved setup settings, not from web.config.
            model.MembershipConnectionModel = MembershipConnectionModel.Parse(settings.MembershipConnectionString);

            return model;
        }

        public override void PerformStep(Controller controller, SetupModel model)
        {
            var setupSettings = AuthenticationSetupSettings.CurrentSettings;

            setupSettings.SelectedAuthenticationMethod = AuthenticationSetupSettings.FormsAuthenticationMethodKey;
            setupSettings.DefaultMembershipProvider = model.MembershipProvider;
            setupSettings.DefaultRoleManagerProvider = model.RoleManagerProvider;

            // The connection model is stored in its string form, the same value CreateModel later
            // hands to MembershipConnectionModel.Parse.
            setupSettings.MembershipConnectionString = model.MembershipConnectionModel.ToString();

            // None of the four assignments above persists until this Save.
            setupSettings.Save();
        }
    }
}
