/*
 * Renders a link as an a element: standard attributes come from the context, href from Url, target
 * only when it has a value, and Name becomes the encoded link text. It needs no extra scripts or
 * stylesheets.
 */
namespace QuasaRo.Common.Html
{
    using System.Collections.Generic;

    public class AnchorRenderer : IMediaRenderer
    {
        public const string RendererId = "65B954CC-4D55-463B-B2D4-EEEEDA30EBA8";

        public string Id => RendererId;

        public string Render(RenderContext context)
        {
            var tag = new HtmlTagWriter("a");
            tag.SetStandardAttributes(context);
            // href is always written, so if Url is null, Write emits a bare href attribute.
            tag.SetAttribute("href", context.Get(ContextKey.Url));
            tag.SetIfExists("target", context.Get(ContextKey.Target));
            tag.AppendText(context.Get(ContextKey.Name));
            return tag.ToString();
        }

        public IList<RenderResource> GetResourceList()
        {
            return null;
        }
    }
}
