/*
 * Registers two TinyMCE toolbar buttons in the quasaro group and gives the editor script its
 * runtime settings: URLs from ScriptHelper, the media URL base stored by PluginStartup, the SDK
 * publish identifier and translated popup texts. The button names must match the strings
 * TinyMceEditorSettingsInstaller inserts into toolbar rows.
 */
using System.Collections.Generic;
using System.Web;
using EPiServer.Core;
using EPiServer.Editor.TinyMCE;
using QuasaRo.Client;
using QuasaRo.Common.Data.Query;
using QuasaRo.EPiServer.Common;
using QuasaRo.EPiServer.Common.Helpers;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
  /// <summary>
  /// Sort index 16 puts this button after quasaroButton at 15; naming this class as the options
  /// handler makes GetConfigurationOptions supply settings, and extended_valid_elements keeps
  /// iframes with the listed attributes through editing.
  /// </summary>
  [TinyMCEPluginButton(
    GroupName = "quasaro",
    ButtonSortIndex = 16,
    ButtonName = "quasaroEditorButton",
    PlugInName = "quasaro",
    IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorbutton.png",
    EditorInitConfigurationOptions =
      "{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}",
    DynamicConfigurationOptionsHandler = typeof ( QuasaRoEditorButtonPlugin )
  )
    ]
  public class QuasaRoEditorButtonPlugin : IDynamicConfigurationOptions
  {
    /// <summary>
    /// Each key is read by the editor script of the quasaro plugin; renaming a key breaks that
    /// script without any compile error.
    /// </summary>
    public IDictionary<string, object> GetConfigurationOptions()
    {
      // ScriptHelper supplies the CMS common path and the UI, core proxy, auth and editor URLs
      // read below.
      ScriptHelper scriptHelper = new ScriptHelper();

      // quasaro_mediaUrlBase reflects whatever PluginStartup.Initialize stored in
      // MediaItemQuery.DefaultMediaUrlBase; each pmcm entry is translated from its language path
      // when the options are built.
      return new Dictionary<string, object>
             {
                {
                   "quasaro_quasaRoEPiServerCmsBaseUrl",
                   VirtualPathUtility.AppendTrailingSlash( scriptHelper.EPiServerCommonPath )
                },
                 {"quasaro_quasaRoUiBaseUrl", scriptHelper.QuasaRoUrl.ToString()},
                 {"quasaro_quasaRoUiIsExternal", ScriptHelperBase.QuasaRoUiIsExternal},
                 {"quasaro_ivCoreProxy", scriptHelper.QuasaRoCoreProxyUrl.ToString()},
                 {"quasaro_mediaUrlBase", MediaItemQuery.DefaultMediaUrlBase},
                 {"quasaro_ivUiAuthUrl", scriptHelper.QuasaRoUiAuthUrl},
                 {"quasaro_editorUri", scriptHelper.EditorUrl},
                 {"quasaro_publishIdentifier", ClientFactory.SdkPublishIdentifier},
                 {"quasaro_pmcm_editorWidthInputLabel" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorWidthInputLabel")},
                 {"quasaro_pmcm_editorHeightInputLabel" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorHeightInputLabel")},
                 {"quasaro_pmcm_editorOkButtonText" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorOkButtonText")},
                 {"quasaro_pmcm_editorCancelButtonText" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorCancelButtonText")},
                 {"quasaro_pmcm_editorWarningIconText" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorWarningIconText")},
                 {"quasaro_pmcm_editorReloadButtonText" , LanguageManager.Instance.Translate("/quasaroepiservercms/editorpopup/editorReloadButtonText")},
                 {"quasaro_pmcm_editorDisabledOriginalFormatNotSupported" , LanguageManager.Instance.Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledOriginalFormatNotSupported")},
                 {"quasaro_pmcm_editorDisabledNoAccessToMedia" , LanguageManager.Instance.Translate("/quasaroepiservercms/propertymediaeditor/editorDisabledNoAccessToMedia")},

            };
    }
  }

  /// <summary>
  /// The attribute alone registers this button; it shares the plugin and group with the editor
  /// button but takes no dynamic options.
  /// </summary>
  [TinyMCEPluginButton(
    GroupName = "quasaro",
    ButtonSortIndex = 15,
    ButtonName = "quasaroButton",
    PlugInName = "quasaro",
    IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorplugin.png",
    EditorInitConfigurationOptions =
      "{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}"
    )
    ]
  public class QuasaRoOpenIvButtonPlugin
  {
  }
}
