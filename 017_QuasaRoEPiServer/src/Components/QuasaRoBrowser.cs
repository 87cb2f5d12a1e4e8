/*
 * Registers a QuasaRo media browser widget in the CMS assets area through its Component attribute
 * alone. The class has no members.
 */
using EPiServer.Shell.ViewComposition;

namespace QuasaRo.EPiServer.Components
{
    [Component(PlugInAreas = "/episerver/cms/assets",
      Categories = "cms",
      WidgetType = "quasaro.components.QuasaRoBrowser",
      LanguagePath = "/quasaro/quasarobrowser",
      Title = "QuasaRo browser",
      Description = "Used to search and select media from QuasaRo")]
    public class QuasaRoBrowser
    {
    }
}
