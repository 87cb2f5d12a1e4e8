// Stand-in for the Owin / Microsoft.Owin (Katana) packages, which no registry serves:
// the IAppBuilder security extensions (default sign-in type, data protection provider).
using System;
using Microsoft.Owin.Security.DataProtection;

namespace Owin
{
    public static class AppBuilderSecurityExtensions
    {
        private const string DefaultSignInAsAuthenticationTypeKey = "security.DefaultSignInAsAuthenticationType";

        public static string GetDefaultSignInAsAuthenticationType(this IAppBuilder app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            object value;
            if (app.Properties.TryGetValue(DefaultSignInAsAuthenticationTypeKey, out value) && value is string)
            {
                return (string)value;
            }
            throw new InvalidOperationException("A default value for SignInAsAuthenticationType was not found in IAppBuilder Properties.");
        }

        public static void SetDefaultSignInAsAuthenticationType(this IAppBuilder app, string authenticationType)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            if (authenticationType == null) throw new ArgumentNullException(nameof(authenticationType));
            app.Properties[DefaultSignInAsAuthenticationTypeKey] = authenticationType;
        }
    }

    public static class AppBuilderDataProtectionExtensions
    {
        private const string DataProtectionProviderKey = "security.DataProtectionProvider";

        public static void SetDataProtectionProvider(this IAppBuilder app, IDataProtectionProvider dataProtectionProvider)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            app.Properties[DataProtectionProviderKey] = dataProtectionProvider;
        }

        /// <summary>The provider set on the app, else the one over System.Web's MachineKey.</summary>
        public static IDataProtectionProvider GetDataProtectionProvider(this IAppBuilder app)
        {
            if (app == null) throw new ArgumentNullException(nameof(app));
            object value;
            return app.Properties.TryGetValue(DataProtectionProviderKey, out value) && value is IDataProtectionProvider
                ? (IDataProtectionProvider)value
                : new MachineKeyDataProtectionProvider();
        }

        public static IDataProtector CreateDataProtector(this IAppBuilder app, params string[] purposes)
        {
            return app.GetDataProtectionProvider().Create(purposes);
        }
    }
}
