/*
 * Registers an empty class as a shell component so the CMS assets area shows the client widget the
 * attribute names, with its title and description.
 */
using System.Linq;
using EPiServer.Shell.ViewComposition;

namespace QuasaRo.EPiServer.Components
{
    [EPiServer.Shell.ViewComposition.Component(
        PlugInAreas = "/episerver/cms/assets",
        Categories = "cms",
        WidgetType = "quasaro.components.QuasaRoBrowser",
        LanguagePath = "/quasaro/quasarobrowser",
        Title = "QuasaRo browser",
        Description = "Used to search and select media from QuasaRo")]
    public class QuasaRoBrowser
    {
    }
}
