/*
 * Form model for management sign-in: BeginSignIn fills Key and Timestamp, and SignIn checks Key,
 * Signature, Username and Error.
 */
namespace QuasaRo.UI.Mvc.Security.Management
{
    public class HostingManagementAuthModel
    {
        public string Key { get; set; }

        public string Signature { get; set; }

        public string ReturnUrl { get; set; }

        public string Username { get; set; }

        public string Error { get; set; }

        public long Timestamp { get; set; }
    }
}
