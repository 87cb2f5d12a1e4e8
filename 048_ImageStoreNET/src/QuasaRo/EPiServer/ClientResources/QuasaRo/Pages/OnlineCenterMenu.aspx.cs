/*
 * Sets the system and interface culture from the profile language, then points the IvFrame element
 * at the QuasaRo UI URL for users with admin or edit access, or clears the response and answers
 * 401 for everyone else.
 */
using System;
using System.Web;
using System.Web.UI;
using EPiServer.Globalization;
using EPiServer.Personalization;
using EPiServer.Security;
using QuasaRo.EPiServer.Common;
using log4net;

namespace QuasaRo.EPiServer.ClientResources.QuasaRo.Pages
{
  /// <summary>
  /// Provides online center menu in EPiServer edit mode 
  /// </summary>
  public class OnlineCenterMenu : Page
  {
    protected System.Web.UI.HtmlControls.HtmlContainerControl IvFrame;
    protected override void OnLoad(EventArgs e)
    {
      base.OnLoad(e);

      string language = null;
      if (EPiServerProfile.Enabled)
      {
        language = EPiServerProfile.Current.Language;
      }
      SystemLanguage.Instance.SetCulture(language);
      UserInterfaceLanguage.Instance.SetCulture(language);

      // Admin access alone is enough here, while the menu item in OnlineCenterMenuProvider is
      // offered only on edit access.
      if (PrincipalInfo.HasAdminAccess || PrincipalInfo.HasEditAccess)
      {
        
        var scriptHelper = new ScriptHelper();
        IvFrame.Attributes[ "src" ] = scriptHelper.GetQuasaRoUiUrl( "" ).ToString();
       
      }
      else
      {
        HttpContext.Current.Response.Clear();
        HttpContext.Current.Response.Status = "401 Unauthorized";
      }
    }
  }
}
