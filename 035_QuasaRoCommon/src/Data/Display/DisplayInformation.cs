/*
 * Holds a display type and a default embed element. Clone goes through the copy constructor, so
 * the copy gets its own cloned embed element instead of sharing the source's instance.
 */
using System;
// ReSharper disable UnusedMember.Global

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    [Obsolete("Not used any more. Use IMediaRenderer and RendererId concept instead")]
    public class DisplayInformation
    {
        [Obsolete("Not used any more. Use IMediaRenderer and RendererId concept instead")]
        public ContentDisplayTypes ContentDisplayType { get; set; }

        public HtmlElement DefaultEmbedElement { get; set; }

        public DisplayInformation()
        {
        }

        public DisplayInformation(DisplayInformation displayInformation)
        {
            ContentDisplayType = displayInformation.ContentDisplayType;
            // The null-conditional leaves the copy's element null when the source has none;
            // otherwise the object returned by Clone is cast back to HtmlElement.
            DefaultEmbedElement = (HtmlElement)displayInformation.DefaultEmbedElement?.Clone();
        }

        public DisplayInformation Clone()
        {
            return new DisplayInformation(this);
        }
    }
}
