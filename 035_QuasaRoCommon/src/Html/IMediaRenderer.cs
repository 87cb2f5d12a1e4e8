/*
 * Contract for a renderer with an Id that turns a RenderContext into a string and lists the
 * RenderResource items it needs.
 */
using System.Collections.Generic;

namespace QuasaRo.Common.Html
{
    public interface IMediaRenderer
    {
        string Id { get; }

        string Render(RenderContext context);

        IList<RenderResource> GetResourceList();
    }
}
