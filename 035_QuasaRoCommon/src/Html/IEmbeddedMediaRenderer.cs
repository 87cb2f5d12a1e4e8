using JetBrains.Annotations;

namespace QuasaRo.Common.Html
{
    /// <summary>
    /// The embedding renderer hands direct playback to another renderer, found by
    /// DirectMediaRendererId.
    /// </summary>
    public interface IEmbeddedMediaRenderer : IMediaRenderer
    {
        /// <summary>
        /// Gets the Id of a renderer that is used for direct media rendering
        /// </summary>
        string DirectMediaRendererId { get; }
    }
}
