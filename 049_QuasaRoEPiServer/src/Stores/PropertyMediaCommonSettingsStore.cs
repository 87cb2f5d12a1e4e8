/*
 * REST store that answers a GET with one JSON object of settings for the client-side media
 * property editor. The object holds URLs built by ScriptHelper, addresses read from the client
 * configuration, the SDK publish identifier and localized texts.
 */
using System.Text;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using EPiServer.UI.Admin.Subscription;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.EPiServer.Common;
using System.Globalization;
using EPiServer.Framework.Localization;

namespace QuasaRo.EPiServer.Stores
{
    [RestStore("quasaropropertymediacommonsettingsstore")]
    public class PropertyMediaCommonSettingsStore : RestControllerBase
    {
        /// <summary>
        /// Takes no arguments. The answer depends only on configuration, the helper and the current
        /// UI culture.
        /// </summary>
        [HttpGet]
        public JsonResult Get()
        {
            // One helper supplies the UI, editor, identity provider and proxy URLs. The module
            // root URL is requested with the current UI culture's two-letter language code.
            var helper = new ScriptHelper();

            // An anonymous type, so its property names become the JSON keys the client reads.
            // MediaUrlBase is the raw configured value, without the fallback and trailing slash
            // that PluginStartup applies, so it may be empty.
            var result = new
            {
                ModuleRootUrl = helper.GetQuasaRoUiUrl(CultureInfo.CurrentUICulture.TwoLetterISOLanguageName).ToString(),
                MediaClearConfirmMessage = LocalizationService.Current.GetString("/quasaroepiservercms/propertymedia/clearconfirm"),
                DefaultImagePath = helper.DefaultIconUrl,
                EditorUrl = helper.EditorUrl,
                IdpAuthUrl = helper.IdpAuthUrl.ToString(),
                IvCoreUrl = ClientConfigurationSection.Instance.QuasaRoCore.CurrentAddress,
                IvCoreProxyUrl = helper.QuasaRoCoreProxyUrl.ToString(),
                MediaUrlBase = ClientConfigurationSection.Instance.DefaultMediaUrlBase,
                IvUiAuthUrl = helper.QuasaRoUiAuthUrl.ToString(),
                SdkPublishIdentifier = ClientFactory.SdkPublishIdentifier,
                ImageThumbnailUiType = "FancyBox",
                Localization = new
                {
                    EditorDisabledOriginalFormatNotSupported = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported"),
                    EditorDisabledOriginalToSmall = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalToSmall"),
                    EditorDisabledNoAccessToMedia = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia"),
                    EditorWidthInputLabel = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWidthInputLabel"),
                    EditorHeightInputLabel = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorHeightInputLabel"),
                    EditorOkButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorOkButtonText"),
                    EditorCancelButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorCancelButtonText"),
                    EditorWarningIconText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWarningIconText"),
                    EditorReloadButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorReloadButtonText"),
                    EditorLoadErrorText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorLoadErrorText"),
                }
            };

            // AllowGet is needed because MVC's JsonResult otherwise refuses to return JSON for a
            // GET request.
            return new JsonResult()
            {
                Data = result,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }
}
