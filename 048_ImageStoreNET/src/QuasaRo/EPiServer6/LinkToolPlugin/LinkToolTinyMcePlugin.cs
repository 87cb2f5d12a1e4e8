/*
 * Registers a TinyMCE editor button; ButtonName keeps the button name in one constant that the
 * attribute below also uses.
 */
using EPiServer.Editor.TinyMCE;

namespace QuasaRo.EPiServer6.LinkToolPlugin
{
    [TinyMCEPluginButton(GroupName = "beldavia", ButtonSortIndex = 25, ButtonName = LinkToolTinyMcePlugin.ButtonName, PlugInName = "beldavia", IconUrl = "/ImageStoreNET/images/editor/BeldaviaEPiServerLinkEditor.gif")]
    public class LinkToolTinyMcePlugin
    {
        public const string ButtonName = "linktool";
    }
}
