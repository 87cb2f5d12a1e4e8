/*
 * Empty marker class whose attribute registers the quasaro TinyMCE toolbar button. The attribute
 * also extends the editor's valid elements so iframes with the listed attributes are kept in
 * edited content.
 */
using EPiServer.Editor.TinyMCE;

namespace QuasaRo.EPiServer.Plugins.QuasaRo
{
    [
        TinyMCEPluginButton(
            GroupName = "quasaro"
            , ButtonSortIndex = 15
            ,ButtonName = "quasaroButton"
            ,PlugInName = "quasaro"
            ,IconUrl = "editor/tinymce/plugins/quasaro/quasaroeditorplugin.png"
            ,EditorInitConfigurationOptions = "{extended_valid_elements:'iframe[src|width|height|frameborder|name|title|allowfullscreen]'}"
        )]
    public class QuasaRoOpenIvButtonPlugin
    {
    }
}
