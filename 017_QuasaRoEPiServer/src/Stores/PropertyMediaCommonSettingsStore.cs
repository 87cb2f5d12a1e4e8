/*
 * Serves one JSON object of settings to the client media property editor: QuasaRo URLs, the media
 * URL base, the publish identifier and localized popup texts. Everything is computed again on each
 * GET, so the URLs and texts follow the caller's current UI culture and the configuration at that
 * moment. Most of the same localization keys also feed the TinyMCE plugin options, so a changed
 * key affects both.
 */
using System.Globalization;
using System.Web.Mvc;
using EPiServer.Shell.Services.Rest;
using QuasaRo.Common.Data.Query;
using QuasaRo.EPiServer.Common;
using EPiServer.Framework.Localization;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;

namespace QuasaRo.EPiServer.Stores
{
    /// <summary>
    /// The client reaches this controller through the store name given here.
    /// </summary>
    [RestStore("quasaropropertymediacommonsettingsstore")]
    public class PropertyMediaCommonSettingsStore : RestControllerBase
    {
        [HttpGet]
        public JsonResult Get()
        {
            var scriptHelper = new ScriptHelper();
            // The anonymous object's property names become the JSON keys the client reads, so
            // renaming one breaks the client, misspellings such as HeigthInputLabel and
            // MediaUrlbase included.
            var data = new
            {
                InsertBaseUrl =
                scriptHelper.GetQuasaRoUiInsertUrl(
                        CultureInfo.CurrentUICulture.TwoLetterISOLanguageName),
                DialogTitle = LocalizationService.Current.GetString("/quasaroepiservercms/propertymedia/clearconfirm"),
                DefaultIconUrl = scriptHelper.DefaultIconUrl,
                EditorUrl = scriptHelper.EditorUrl,
                IVProxyUrl = scriptHelper.QuasaRoCoreProxyUrl.ToString(),
                MediaUrlbase = ClientConfigurationSection.Instance.DefaultMediaUrlBase,
                IVUIAuthUrl =
                    scriptHelper.QuasaRoUiAuthUrl == null
                        ? null
                        : scriptHelper.QuasaRoUiAuthUrl.ToString(),
                PublishIdentifier = ClientFactory.SdkPublishIdentifier,
                PropertyMediaFancyControl = "FancyBox",
                Translations =
                    new
                    {
                        OriginalFormatNotSupportedMsg = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported"),
                        OriginalToSmallMsg = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalToSmall"),
                        NoAccessToMediaMsg = LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia"),
                        WidthInputLabel = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWidthInputLabel"),
                        HeigthInputLabel = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorHeightInputLabel"),
                        OkButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorOkButtonText"),
                        CancelButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorCancelButtonText"),
                        WarningIconText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWarningIconText"),
                        ReloadButtonText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorReloadButtonText"),
                        LoadErrorText = LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorLoadErrorText")
                    }
            };

            // MVC's JsonResult refuses GET requests unless AllowGet is set, so the store needs
            // this setting to answer its HttpGet action.
            return new JsonResult
            {
                Data = data,
                JsonRequestBehavior = JsonRequestBehavior.AllowGet
            };
        }
    }
}
