/*
 * Registers a TinyMCE toolbar button in the quasaro group and supplies the runtime values its
 * client script needs. The attribute's init options let the editor keep iframe elements with the
 * listed attributes. It also names this same class as the dynamic options handler, so the editor
 * calls GetConfigurationOptions for URLs, the publish identifier and localized popup labels. These
 * values are read from ScriptHelper, the client configuration section, ClientFactory and the
 * localization service.
 */
using System.Collections.Generic;
using EPiServer.Editor.TinyMCE;
using System.Web;
using QuasaRo.EPiServer.Common;
using QuasaRo.Client.Configuration;
using QuasaRo.Client;
using EPiServer.Framework.Localization;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
    /// <summary>
    /// Configures QuasaRoEditorButton 
    /// </summary>
    [TinyMCEPluginButton(
        GroupName = "quasaro",
        ButtonSortIndex = 16,
        ButtonName = "quasaroEditorButton",
        PlugInName = "quasaro",
        IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorbutton.png",
        EditorInitConfigurationOptions = "{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}",
        DynamicConfigurationOptionsHandler = typeof(QuasaRoEditorButtonPlugin))]
    public class QuasaRoEditorButtonPlugin : IDynamicConfigurationOptions
    {
        /// <summary>
        /// These values are passed to the editor plugin's client script under the "quasaro_"
        /// keys. Localized labels are resolved in the current culture each time this is called.
        /// </summary>
        public IDictionary<string, object> GetConfigurationOptions()
        {
            // A fresh ScriptHelper is made on every call, and the class keeps none of its values
            // between calls.
            var scriptHelper = new ScriptHelper();
            // Only the CMS common path gets a trailing slash, so /app/common becomes /app/common/
            // while /app/common/ stays as it is. Three ScriptHelper URLs are turned to strings
            // with ToString, and the other values go in as they are. Every key must be unique,
            // since a repeated key in this initializer throws when the dictionary is built.
            return new Dictionary<string, object> {
                { "quasaro_quasaRoEPiServerCmsBaseUrl", VirtualPathUtility.AppendTrailingSlash(scriptHelper.EPiServerCommonPath) },
                { "quasaro_quasaRoUiBaseUrl", scriptHelper.QuasaRoUrl.ToString() },
                { "quasaro_idpAuthUri", scriptHelper.IdpAuthUrl.ToString() },
                { "quasaro_ivCoreUri", ClientConfigurationSection.Instance.QuasaRoCore.CurrentAddress },
                { "quasaro_ivCoreProxy", scriptHelper.QuasaRoCoreProxyUrl.ToString() },
                { "quasaro_mediaUrlBase", ClientConfigurationSection.Instance.DefaultMediaUrlBase },
                { "quasaro_ivUiAuthUrl", scriptHelper.QuasaRoUiAuthUrl },
                { "quasaro_editorUri", scriptHelper.EditorUrl },
                { "quasaro_publishIdentifier", ClientFactory.SdkPublishIdentifier },
                { "quasaro_pmcm_editorWidthInputLabel",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWidthInputLabel") },
                { "quasaro_pmcm_editorHeightInputLabel",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorHeightInputLabel") },
                { "quasaro_pmcm_editorOkButtonText",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorOkButtonText") },
                { "quasaro_pmcm_editorCancelButtonText",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorCancelButtonText") },
                { "quasaro_pmcm_editorWarningIconText",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWarningIconText") },
                { "quasaro_pmcm_editorReloadButtonText",LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorReloadButtonText") },
                { "quasaro_pmcm_editorDisabledOriginalFormatNotSupported",LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported") },
                { "quasaro_pmcm_editorDisabledNoAccessToMedia",LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia") },
            };
        }
    }
}
