/*
 * Adds a link-editor button to the EPiServer HTML editor. When the editor initializes the tool,
 * Initialize gathers the current page's folder id, page id and parent id, each defaulting to 0
 * when the page data is missing. It also checks the per-editor flags that hide image or text
 * links. It then sets the button's script, label and icon. Finally it builds the client click
 * handler, which passes these values to OpenMeridiumEPiServerLinkEditor together with the
 * application base path, the dialog settings and the configured icon folder.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.Editor.Tools;
using ImageStoreNET.Classes.Data;
using log4net.Repository.Hierarchy;
using Meridium;
using MeridiumEPiServerLinkEditor.Tools;
using System.Configuration;
using System.Globalization;
using System.Web;
using System.Web.UI;

namespace MeridiumEPiServerLinkEditor
{
    [EPiServer.Editor.EditorPlugIn(DisplayName = "Insert/edit links with MeridiumLinkEditor", Usage = ToolUsage.Both, MenuIndex = 13000, MenuGroup = "Insert", ToolbarIndex = 13002)]
    [ToolboxData("<{0}:Tools.MeridiumLinkEditor runat=server></{0}:Tools.MeridiumLinkEditor>")]
    class MeridiumEPiServerLinkEditorPlugin : ToolBase, IInitializableTool
    {
        /// <summary>
        /// Window feature string passed unchanged to the client script as the third argument of the
        /// click handler.
        /// </summary>
        private const string MODAL_LINKEDITOR_PARAMETERS = "dialogWidth:450px;dialogHeight:410px;edge:raised;resizable:yes;scroll:yes;status:no;help:no";

        private string _iconFolderPath = null;
        private string IconFolderPath
        {
            get
            {
                // A missing app setting stays null, so the lookup repeats on every call and the
                // click handler then passes false instead of a path.
                if (_iconFolderPath == null)
                    _iconFolderPath = ConfigurationSettings.AppSettings["MeridiumEPiServerLinkEditorLinkIconPath"];

                return _iconFolderPath;
            }
        }

        #region IInitializableTool Members

        void IInitializableTool.Initialize(EPiServer.Editor.HtmlEditor editor)
        {
            QuasaRoLinkEditorPlugin.LEConfig.CurrentUserLanguage = CultureInfo.CurrentCulture.Name;

            // Get current page root category_id
            int rootCategoryID = 0;            
            if (editor != null && editor.CurrentPage != null && editor.CurrentPage.Property != null)
            {
                // Only a number property named PageFolderID sets the root category; any other type
                // or a null value leaves it at 0.
                PropertyNumber category = editor.CurrentPage.Property["PageFolderID"] as PropertyNumber;
                if (category != null && category.Value != null)
                    rootCategoryID = StringTool.ToInt(category.Value.ToString());
            }


            int pageID = 0;
            if (editor != null && editor.CurrentPage != null)
                pageID = editor.CurrentPage.PageLink.ID;

            int parentId = 0;
            if (editor != null && editor.CurrentPage != null && editor.CurrentPage.ParentLink != null)
                parentId = editor.CurrentPage.ParentLink.ID;


            this.ClientScriptKey = QuasaRoLinkEditorPlugin.LEConfig.RootDir + "imagestorenet/QuasaRoLinkEditor/Scripts/MeridiumEPiServerLinkEditor.js?v=2";
            this.ClientScriptBlock = editor.GetScriptTag(ClientScriptKey, true);
            this.Label = Context.Server.HtmlEncode(EPiServer.Global.EPLang.TranslateFallback("/MeridiumLinkEditor/ButtonToolTip", "Insert/edit links with MeridiumLinkEditor"));
            this.IconBase = "MeridiumEPiServerLinkEditor";
            this.IconType = "gif";
            this.MenuLabel = "MeridiumLinks";

            string imageLink = "false";
            string textLink = "false";
            // Only the existence of the property is tested, not its value; for an editor with ID
            // MainBody this looks for MainBodyHideImageLinks.
            if (editor.CurrentPage != null && editor.CurrentPage.Property[editor.ID + "HideImageLinks"] != null)
                imageLink = "true";
            if (editor.CurrentPage != null && editor.CurrentPage.Property[editor.ID + "HideTextLinks"] != null)
                textLink = "true";

            // editor.ClientID fills {0} and the other values are concatenated in; strings are
            // quoted for JavaScript, while rootCategoryID stays a bare number and an unset icon
            // path becomes the bare literal false.
            this.ClientSideOnClick = string.Format("OpenMeridiumEPiServerLinkEditor('{0}','" + DataFactory.Instance.ApplicationBasePath + "','" + MODAL_LINKEDITOR_PARAMETERS + "'," + rootCategoryID + "," + (IconFolderPath == null ? "false" : ("'" + IconFolderPath + "'")) + " , '" + imageLink + "', '" + textLink + "', '" + pageID + "', '" + parentId + "', '" + System.Globalization.CultureInfo.CurrentUICulture.Name + "');", editor.ClientID);
        }

        #endregion
    }
}
