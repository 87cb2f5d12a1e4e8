/*
 * Opens the application's root web.config once per instance and exposes its configuration sections
 * for reading and editing during setup. Each section getter fetches its section on first use and
 * caches it in a field. Changes to the returned objects stay in memory until Save writes the whole
 * configuration back.
 */
using QuasaRo.Abstractions;
using QuasaRo.Common.Configuration;
using QuasaRo.Core.Configuration;
using QuasaRo.Vidispine.Common.Configuration;
using System.Configuration;
using System.Web.Configuration;

namespace QuasaRo.UI.Mvc.Areas.Setup.Steps
{
    public class WebConfigUtil
    {
        /// <summary>
        /// The configuration opened for the application root; every section getter reads from it,
        /// and Save writes it back.
        /// </summary>
        private readonly System.Configuration.Configuration _config;
        private ConnectionStringsSection _connectionStrings;
        private RoleManagerSection _roleManager;
        private MembershipSection _membership;
        private CoreConfigurationSection _quasaRoCore;
        private ServerPlatformServiceConfigurationSection _serverPlatformService;
        private CommonConfigurationSection _quasaRoCommon;
        private VidispineConfigurationSection _vidispine;

        public ConnectionStringsSection ConnectionStrings
        {
            // The as cast yields null when a section is missing or has another type. A null result
            // is not cached, so the next access looks the section up again.
            get { return _connectionStrings ?? (_connectionStrings = _config.GetSection("connectionStrings") as ConnectionStringsSection); }
        }

        public ConnectionStringSettings QuasaRoSecurityManagerConnection
        {
            get
            {
                // The null-conditional operator makes a missing connectionStrings section return
                // null instead of throwing; a missing entry also gives null.
                return ConnectionStrings?.ConnectionStrings["QuasaRoSecurityManager"];
            }
        }

        public RoleManagerSection RoleManager
        {
            get { return _roleManager ?? (_roleManager = _config.GetSection("system.web/roleManager") as RoleManagerSection); }
        }

        public MembershipSection Membership
        {
            get { return _membership ?? (_membership = _config.GetSection("system.web/membership") as MembershipSection); }
        }

        public CoreConfigurationSection QuasaRoCore
        {
            get { return _quasaRoCore ?? (_quasaRoCore = _config.GetSection("quasaro.core") as CoreConfigurationSection); }
        }

        public ProviderSettings DefaultMembershipProvider
        {
            // Finds the provider entry named by the section's defaultProvider attribute; the
            // result is null when no provider has that name.
            get { return Membership.Providers[Membership.DefaultProvider]; }
        }

        public ProviderSettings DefaultRoleManagerProvider
        {
            get { return RoleManager.Providers[RoleManager.DefaultProvider]; }
        }

        public ServerPlatformServiceConfigurationSection ServerPlatformService
        {
            get { return _serverPlatformService ?? (_serverPlatformService = _config.GetSection("serverPlatformService") as ServerPlatformServiceConfigurationSection); }
        }

        public CommonConfigurationSection QuasaRoCommon
        {
            get { return _quasaRoCommon ?? (_quasaRoCommon = _config.GetSection("quasaro.common") as CommonConfigurationSection); }
        }

        public VidispineConfigurationSection Vidispine
        {
            get { return _vidispine ?? (_vidispine = _config.GetSection("vidispine") as VidispineConfigurationSection); }
        }

        public WebConfigUtil()
        {
            _config = WebConfigurationManager.OpenWebConfiguration("~");
        }

        public void EnsureSecurityManagerFactoryConnectionString()
        {
            if (this.QuasaRoSecurityManagerConnection == null)
            {
                // Adds a placeholder entry with an empty connection string and provider name only
                // when none exists, so repeated calls add nothing. Save must be called to keep it.
                this.ConnectionStrings.ConnectionStrings.Add(new ConnectionStringSettings("QuasaRoSecurityManager", "", ""));
            }
        }

        public void Save(ConfigurationSaveMode saveMode = ConfigurationSaveMode.Minimal)
        {
            _config.Save(saveMode);
        }
    }
}
