/*
 * Delegates rendering, resources and the direct renderer id to a private embed renderer instance,
 * while reporting its own Id. That Id is a string equal to the one
 * AzureMediaPlayerEmbedMediaRenderer declares.
 */
namespace QuasaRo.Common.Html
{
    using System.Collections.Generic;

    public class LegacyAzureMediaPlayerEmbedMediaRenderer : IEmbeddedMediaRenderer
    {
        public const string RendererId = "BF2B805A-597A-4D46-87CA-90F3C9B9B50C";

        public string Render(RenderContext context)
        {
            return _renderer.Render(context);
        }

        public IList<RenderResource> GetResourceList()
        {
            return _renderer.GetResourceList();
        }

        public string Id => RendererId;

        public string DirectMediaRendererId => _renderer.DirectMediaRendererId;

        private readonly LantavanPlayEmbedMediaRenderer _renderer = new LantavanPlayEmbedMediaRenderer();
    }
}
