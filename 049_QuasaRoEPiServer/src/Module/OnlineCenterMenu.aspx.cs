/*
 * Page behind the QuasaRo Online Center menu entry. It applies the user's profile language to the
 * system and UI cultures, answers 401 to users with neither admin nor edit access, and otherwise
 * points the IvFrame iframe at the QuasaRo UI URL.
 */
using System;
using System.Web;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using EPiServer.Personalization;
using EPiServer.Globalization;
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

            string preferredCulture = null;
            if (EPiServerProfile.Enabled)
            {
                preferredCulture = EPiServerProfile.Current.Language;
            }

            SystemLanguage.Instance.SetCulture(preferredCulture);
            UserInterfaceLanguage.Instance.SetCulture(preferredCulture);


            // Returning here leaves IvFrame without a src, so no UI URL is emitted for the denied
            // user.
            if (!PrincipalInfo.HasAdminAccess && !PrincipalInfo.HasEditAccess)
            {
                HttpContext.Current.Response.Clear();
                HttpContext.Current.Response.Status = "401 Unauthorized";
                return;
            }

            var url = new ScriptHelper().GetQuasaRoUiUrl("");

            IvFrame.Attributes["src"] = url.ToString();
        }
    }
}
