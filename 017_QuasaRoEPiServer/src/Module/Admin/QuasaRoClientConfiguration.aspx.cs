/*
 * Admin page in the EPiServer admin config menu for editing the QuasaRo client configuration. On
 * first display it fills text boxes and a checkbox from ClientConfigurationSection.Instance, and
 * shows a fixed mask instead of the stored secret. Saving copies the fields back into a
 * configuration section, keeps the old secret unless the mask was changed, and writes the section
 * out. It then redirects to the same URL.
 */
using System;
using System.Configuration;
using System.Web;
using System.Web.UI.WebControls;
using EPiServer;
using EPiServer.Framework.Localization;
using EPiServer.Shell;
using EPiServer.UI;
using QuasaRo.Client.Configuration;

namespace QuasaRo.EPiServer.Module.Admin
{
    [global::EPiServer.PlugIn.GuiPlugIn(
         Area = global::EPiServer.PlugIn.PlugInArea.AdminConfigMenu
       , LanguagePath = "/quasaro/adminClientConfiguration"
       , UrlFromModuleFolder = "Admin/QuasaRoClientConfiguration.aspx"
       , DisplayName = "QuasaRo client config"
       , Description = ""
     )]
    public class QuasaRoClientConfiguration : SystemPageBase
    {
        /// <summary>
        /// This mask is shown in the secret box. If the box still holds it on save, the stored
        /// secret is left unchanged.
        /// </summary>
        private const string DefaultPassword = "************";

        protected Button SaveButton;
        protected TextBox SdkKey;
        protected TextBox SdkSecret;
        protected TextBox IvCoreAddress;
        protected TextBox DefaultMediaUrlBase;
        protected CheckBox EnableClientCache;
        protected TextBox QuasaRoUiUrl;

        protected override void OnPreInit(EventArgs e)
        {
            base.OnPreInit(e);
            // The master page has to be chosen in PreInit, before ASP.NET applies it. The file is
            // resolved through the UI settings.
            MasterPageFile = UriSupport.ResolveUrlFromUIBySettings("MasterPages/EPiServerUI.Master");
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // The heading is set by reflection on the SystemMessageContainer property. When that
            // lookup yields null, the heading step is skipped.
            var systemMessageContainer = ReflectionUtil.GetProperty(GetType(), "SystemMessageContainer", this);
            if (systemMessageContainer != null)
            {
                ReflectionUtil.SetProperty(systemMessageContainer.GetType(), "Heading", systemMessageContainer,
                                       Translate("/quasaro/adminClientConfiguration/heading"));
            }

            // The handler is attached on every load, postbacks included, so the Click event raised
            // during the postback reaches it.
            SaveButton.Click += SaveButton_Click;

            // Fields are filled only on first display. On postback they keep what the user typed,
            // which SaveButton_Click then reads.
            if (!Page.IsPostBack)
            {
                var config = ClientConfigurationSection.Instance;
                SdkKey.Text = config.Authentication.SdkIdentity.Key;
                SdkSecret.Text = DefaultPassword;
                // The box shows CurrentAddress, while saving writes Address.
                IvCoreAddress.Text = config.QuasaRoCore.CurrentAddress;
                DefaultMediaUrlBase.Text = config.DefaultMediaUrlBase;
                EnableClientCache.Checked = config.EnableClientCache;
                QuasaRoUiUrl.Text = config.QuasaRoUiUrl;
            }
        }

        /// <summary>
        /// Saves into web.config when it holds an "quasaro.client" section, otherwise into a
        /// separate quasaro.client.config file in the site root.
        /// </summary>
        private void SaveButton_Click(object sender, EventArgs e)
        {
            Action privateAction;
            var webConfiguration = System.Web.Configuration.WebConfigurationManager.OpenWebConfiguration("~");
            var config = webConfiguration.GetSection("quasaro.client") as ClientConfigurationSection;
            if (config != null)
            {
                // This section belongs to the opened web.config, so saving that configuration
                // writes the changes. Minimal mode writes only values that differ from inherited
                // ones.
                privateAction = () => webConfiguration.Save(ConfigurationSaveMode.Minimal);
            }
            else
            {
                config = ClientConfigurationSection.Instance;
                // Writing is deferred so that every field is copied into config first. The same
                // section object is then saved to the XML file.
                privateAction = () =>
                    {
                        var fileName = Server.MapPath("~/quasaro.client.config");
                        config.SaveToXmlFile(fileName);
                    };
            }

            config.Authentication.SdkIdentity.Key = SdkKey.Text;
            config.QuasaRoCore.Address = IvCoreAddress.Text;
            config.DefaultMediaUrlBase = DefaultMediaUrlBase.Text;
            config.EnableClientCache = EnableClientCache.Checked;
            config.QuasaRoUiUrl = QuasaRoUiUrl.Text;
            // An unchanged mask means the user did not type a new secret, so the stored one is
            // kept.
            if (SdkSecret.Text != DefaultPassword)
            {
                config.Authentication.SdkIdentity.Secret = SdkSecret.Text;
            }

            privateAction();

            // Redirecting to the current URL turns the POST into a GET, so reloading the page does
            // not submit the form again and the fields are filled afresh.
            Response.Redirect(Request.Url.ToString());
        }
    }
}
