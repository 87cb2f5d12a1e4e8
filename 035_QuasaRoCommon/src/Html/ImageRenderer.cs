/*
 * Renders a self-closing img element with standard attributes. src comes from Url and alt from
 * Alt, and both are always written. Width and height are written only when they have a value, and
 * the element needs no extra resources.
 */
namespace QuasaRo.Common.Html
{
    using System.Collections.Generic;

    public class ImageRenderer : IMediaRenderer
    {
        public const string RendererId = "F8C54BCD-3B8C-4C63-B6C7-302FA9BA8765";

        public string Id => RendererId;

        public string Render(RenderContext context)
        {
            var tag = new HtmlTagWriter("img", HtmlClosingTag.Self);
            tag.SetStandardAttributes(context);
            tag.SetAttribute("src", context.Get(ContextKey.Url));
            tag.SetAttribute("alt", context.Get(ContextKey.Alt));
            tag.SetIfExists("width", context.Get(ContextKey.Width));
            tag.SetIfExists("height", context.Get(ContextKey.Height));
            return tag.ToString();
        }

        public IList<RenderResource> GetResourceList()
        {
            return null;
        }
    }
}
