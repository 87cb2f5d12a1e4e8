using System.Collections.Generic;
using System.Web;
using EPiServer.Editor.TinyMCE;
using EPiServer.Framework.Localization;
using QuasaRo.Client;
using QuasaRo.Client.Configuration;
using QuasaRo.Common.Data.Query;
using QuasaRo.EPiServer.Common;
using QuasaRo.EPiServer.Common.Helpers;
using QuasaRo.EPiServer.Common.Plugins.QuasaRo;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
    /// <summary>
    /// Contains a custome TinyMce editor button for QuasaRo.
    /// </summary>
    [TinyMCEPluginButton(
        GroupName = "quasaro",
        ButtonSortIndex = TinyMceQuasaRoPluginSettings.OpenEditorButtonSortIndex,
        ButtonName = "quasaroEditorButton",
        PlugInName = "quasaro",
        IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorbutton.png",
        EditorInitConfigurationOptions="{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}",
        DynamicConfigurationOptionsHandler = typeof(QuasaRoEditorButtonPlugin))]
    public class QuasaRoEditorButtonPlugin : IDynamicConfigurationOptions
    {
        /// <summary>
        /// Options passed to the quasaro TinyMCE plugin when the editor starts. Every key
        /// carries the quasaro_ prefix, and the pmcm entries are localized popup texts. The
        /// dictionary is built on every call, so the localized strings follow the current UI
        /// culture.
        /// </summary>
        public IDictionary<string, object> GetConfigurationOptions()
        {
            var scriptHelper = new ScriptHelper();

            // A trailing slash is appended to the CMS base URL so relative paths can be joined
            // onto it directly.
            return new Dictionary<string, object>
                       {
                           {"quasaro_quasaRoEPiServerCmsBaseUrl", VirtualPathUtility.AppendTrailingSlash(scriptHelper.EPiServerCommonPath)},
                           {"quasaro_quasaRoUiBaseUrl", scriptHelper.QuasaRoUrl.ToString()},
                           {"quasaro_quasaRoUiIsExternal", ScriptHelperBase.QuasaRoUiIsExternal},
                           {"quasaro_ivCoreProxy", scriptHelper.QuasaRoCoreProxyUrl.ToString()},
                           {"quasaro_mediaUrlBase", ClientConfigurationSection.Instance.DefaultMediaUrlBase},
                           {"quasaro_ivUiAuthUrl", scriptHelper.QuasaRoUiAuthUrl},
                           {"quasaro_editorUri", scriptHelper.EditorUrl},
                           {"quasaro_publishIdentifier", ClientFactory.SdkPublishIdentifier},
                           {"quasaro_pmcm_editorWidthInputLabel", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWidthInputLabel")},
                           {"quasaro_pmcm_editorHeightInputLabel", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorHeightInputLabel")},
                           {"quasaro_pmcm_editorOkButtonText", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorOkButtonText")},
                           {"quasaro_pmcm_editorCancelButtonText", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorCancelButtonText")},
                           {"quasaro_pmcm_editorWarningIconText", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorWarningIconText")},
                           {"quasaro_pmcm_editorReloadButtonText", LocalizationService.Current.GetString("/quasaroepiservercms/editorpopup/editorReloadButtonText")},
                           {"quasaro_pmcm_editorDisabledOriginalFormatNotSupported", LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported")},
                           {"quasaro_pmcm_editorDisabledNoAccessToMedia", LocalizationService.Current.GetString("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia")},                           
                       };
        }
    }

    /// <summary>
    /// Second button of the same quasaro plugin and group. Sort index 15 places it before the
    /// editor button at 16. It declares no dynamic options handler. Its ButtonName,
    /// quasaroButton, and the editor button's quasaroEditorButton are the exact names
    /// TinyMceEditorSettingsInstaller searches for and inserts, so they must stay in step. Both
    /// buttons allow iframes with the listed attributes.
    /// </summary>
    [TinyMCEPluginButton(
        GroupName = "quasaro",
        ButtonSortIndex = TinyMceQuasaRoPluginSettings.OpenIvButtonSortIndex,
        ButtonName = "quasaroButton",
        PlugInName = "quasaro",
        IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorplugin.png",
        EditorInitConfigurationOptions = "{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}")]
    public class QuasaRoOpenIvButtonPlugin { }
}
