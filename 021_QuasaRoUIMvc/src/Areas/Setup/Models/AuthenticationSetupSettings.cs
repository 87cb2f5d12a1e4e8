/*
 * Stores the authentication choices made during setup as one object in the database application
 * settings under a fixed key. CurrentSettings loads that object, or returns a new empty instance
 * when nothing is stored. Save writes the whole instance back under the same key, so changes to a
 * loaded instance are not kept until Save is called. A static table maps each selectable method
 * name to the security manager type that implements it.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Adal.Providers;
using QuasaRo.Adfs.Providers;
using QuasaRo.Common.Lib.StructureMap;
using QuasaRo.Core.DataAccess;
using QuasaRo.Web;

namespace QuasaRo.UI.Mvc.Areas.Setup.Models
{
    public class AuthenticationSetupSettings
    {
        /// <summary>
        /// The default dictionary comparer is case-sensitive, so a lookup key must match one of the
        /// names below exactly.
        /// </summary>
        internal static readonly IDictionary<string, Type> AvailableAuthenticationMethods = new Dictionary<string, Type>
        {
            { FormsAuthenticationMethodKey, typeof(MembershipSecurityManager)},
            { MicrosoftEntraIdAuthenticationMethodKey, typeof(AdalSecurityManager)},
            { AdfsAuthenticationMethodKey, typeof(AdfsSecurityManager)},
        };

        private const string AuthenticationSetupSettingsKey = "AuthenticationSetupSettings";
        internal const string FormsAuthenticationMethodKey = "Forms Authentication";
        internal const string MicrosoftEntraIdAuthenticationMethodKey = "Microsoft Entra ID";
        internal const string AdfsAuthenticationMethodKey = "Adfs";
        public string SelectedAuthenticationMethod { get; set; }

        public static AuthenticationSetupSettings CurrentSettings
        {
            get
            {
                var dbSettings = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
                return dbSettings.GetObject<AuthenticationSetupSettings>(AuthenticationSetupSettingsKey) ?? new AuthenticationSetupSettings();
            }
        }

        public string AdalConnectionString { get; set; }
        public string DefaultMembershipProvider { get; set; }
        public string DefaultRoleManagerProvider { get; set; }
        public string AdfsConnectionString { get; set; }
        public string MembershipConnectionString { get; set; }

        public void Save()
        {
            var dbSettings = IVObjectFactory.GetInstance<IDbApplicationSettingsHelper>();
            dbSettings.SetObject(AuthenticationSetupSettingsKey, this);
        }
    }
}
