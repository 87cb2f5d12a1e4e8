/*
 * Page behind the QuasaRo menu item that embeds the QuasaRo UI in a frame. It sets the system and
 * interface cultures from the profile language when profiles are enabled. Users with neither admin
 * nor edit access get a cleared response with status 401. For everyone else the frame source is
 * set to the QuasaRo UI URL from ScriptHelper.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using EPiServer.Globalization;
using EPiServer.Personalization;
using EPiServer.Security;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer.Module
{
    public class OnlineCenterMenu : Page
    {
        protected HtmlContainerControl IvFrame;

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            // Stays null when profiles are disabled, and is passed to both SetCulture calls as is.
            string language = null;
            if (EPiServerProfile.Enabled)
            {
                language = EPiServerProfile.Current.Language;
            }
            SystemLanguage.Instance.SetCulture(language);
            UserInterfaceLanguage.Instance.SetCulture(language);

            if (!PrincipalInfo.HasAdminAccess && !PrincipalInfo.HasEditAccess)
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.Status = "401 Unauthorized";
                return;
            }
            var scriptHelper = new ScriptHelper();
            IvFrame.Attributes["src"] = scriptHelper.GetQuasaRoUiUrl("").ToString();
        }
    }
}
