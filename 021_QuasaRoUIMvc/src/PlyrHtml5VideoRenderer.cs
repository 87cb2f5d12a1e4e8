using System.Collections.Generic;
using QuasaRo.Common.Html;

namespace QuasaRo.UI.Mvc
{
    /// <summary>
    /// The HTML5 video renderer (same id, so it replaces the built-in one) with the Plyr player's
    /// script and stylesheet as resources, which turn the rendered &lt;video&gt; tags into Plyr
    /// players on the page.
    /// </summary>
    public class PlyrHtml5VideoRenderer : Html5VideoRenderer
    {
        public override IList<RenderResource> GetResourceList()
        {
            return new[]
            {
                new RenderResource(RenderResourceType.Stylesheet, "plyr/plyr.css"),
                new RenderResource(RenderResourceType.JavaScript, "plyr/plyr.min.js")
            };
        }
    }
}
