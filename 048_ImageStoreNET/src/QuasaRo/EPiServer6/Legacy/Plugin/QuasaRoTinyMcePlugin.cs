/*
 * Declares a TinyMCE button whose attribute supplies its plugin, group, icon and sort position.
 */
using EPiServer;
using EPiServer.Editor.TinyMCE;
using EPiServer.Framework.Web;
using EPiServer.Web;
using EPiServer.ServiceLocation;

namespace QuasaRo.EPiServer6.Legacy.Plugin
{
    /// <summary>
    /// Add Media button
    /// </summary>
    [TinyMCEPluginButton(ButtonName = ButtonName,
        PlugInName = "meridium",
        GroupName = "meridium",
        IconUrl = "/ImageStoreNET/images/editor/QuasaRoEditorPlugin.gif",
        ButtonSortIndex = 15)]
    public class QuasaRoTinyMcePlugin 
    {
        /// <summary>
        /// The attribute reads this constant as ButtonName, so changing it renames the button.
        /// </summary>
        public const string ButtonName = "quasaro";
					

    }
}
