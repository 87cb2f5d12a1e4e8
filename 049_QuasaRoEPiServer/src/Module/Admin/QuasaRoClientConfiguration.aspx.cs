/*
 * Admin plug-in page that shows the QuasaRo client settings held in
 * ClientConfigurationSection.Instance and writes edits back to a config file. On the first GET the
 * boxes are filled from the section. On postback they keep the posted values, and the Save click
 * handler copies them into the section, saves it and redirects to the same URL. The SDK secret is
 * never shown: a placeholder stands in for it, and only a changed value replaces the stored one.
 */
using System;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.PlugIn;
using EPiServer.UI;
using QuasaRo.Client.Configuration;
using QuasaRo.EPiServer.Module;

namespace QuasaRo.EPiServer.Module.Admin
{
    [GuiPlugIn(
         Area = PlugInArea.AdminConfigMenu,
         DisplayName = "QuasaRo client config",
         Description = "",
         UrlFromModuleFolder = "Admin/QuasaRoClientConfiguration.aspx",
         LanguagePath = "/quasaro/adminClientConfiguration"
     )]
    public class QuasaRoClientConfiguration : SystemPageBase
    {
        /// <summary>
        /// Put in the secret box instead of the real secret. SaveButton_Click treats this exact
        /// text as meaning the secret was left unchanged.
        /// </summary>
        private const string DefaultPassword = "*******";

        protected Button SaveButton;
        protected TextBox IdpAddress;
        protected TextBox IdpIdentity;
        protected TextBox IdpCertificateThumbprint;
        protected TextBox SdkKey;
        protected TextBox SdkSecret;
        protected TextBox IvCoreAddress;
        protected TextBox IvCoreIdentity;
        protected TextBox DefaultMediaUrlBase;
        protected CheckBox EnableClientCache;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            SystemMessageContainer.Heading = this.Translate("/quasaro/adminClientConfiguration/heading");
            // Attached on every load, postbacks included, because ASP.NET raises the button's
            // Click event after Load and only to handlers attached by then.
            SaveButton.Click += SaveButton_Click;

            // Filling only on the first request keeps the posted edits from being overwritten
            // before the Click handler reads them.
            if (!this.Page.IsPostBack)
            {
                var section = ClientConfigurationSection.Instance;

                IdpAddress.Text = section.Authentication.IdentityProvider.Address;
                IdpIdentity.Text = section.Authentication.IdentityProvider.Identity;
                IdpCertificateThumbprint.Text = section.Authentication.IdentityProvider.CertificateLocation.FindValue;
                SdkKey.Text = section.Authentication.SdkIdentity.Key;
                SdkSecret.Text = DefaultPassword;
                IvCoreAddress.Text = section.QuasaRoCore.CurrentAddress;
                IvCoreIdentity.Text = section.QuasaRoCore.Identity;

                DefaultMediaUrlBase.Text = section.DefaultMediaUrlBase;
                EnableClientCache.Checked = section.EnableClientCache;
            }
        }

        void SaveButton_Click(object sender, EventArgs e)
        {
            var section = ClientConfigurationSection.Instance;

            section.Authentication.IdentityProvider.Address = IdpAddress.Text;
            section.Authentication.IdentityProvider.Identity = IdpIdentity.Text;
            section.Authentication.IdentityProvider.CertificateLocation.FindValue = IdpCertificateThumbprint.Text;
            // Only the thumbprint is editable. The lookup is always set to find it by thumbprint
            // in the local machine's My store.
            section.Authentication.IdentityProvider.CertificateLocation.X509FindType = System.Security.Cryptography.X509Certificates.X509FindType.FindByThumbprint;
            section.Authentication.IdentityProvider.CertificateLocation.StoreName = System.Security.Cryptography.X509Certificates.StoreName.My;
            section.Authentication.IdentityProvider.CertificateLocation.StoreLocation = System.Security.Cryptography.X509Certificates.StoreLocation.LocalMachine;

            section.Authentication.SdkIdentity.Key = SdkKey.Text;
            
            section.QuasaRoCore.Address = IvCoreAddress.Text;

            section.QuasaRoCore.Identity = IvCoreIdentity.Text;
            section.DefaultMediaUrlBase = DefaultMediaUrlBase.Text;
            section.EnableClientCache = EnableClientCache.Checked;

            if (SdkSecret.Text != DefaultPassword)
            {
                section.Authentication.SdkIdentity.Secret = SdkSecret.Text;
            }

            var filePath = Server.MapPath("~/quasaro.client.config");
            // Settings are written to quasaro.client.config in the site root, so the process
            // needs write access there.
            section.SaveToXmlFile(filePath);

            // Redirecting turns the finished POST into a GET, so a browser refresh reloads the
            // page instead of posting the form again.
            Response.Redirect(Request.Url.ToString());
        }
    }
}
