/*
 * An HTML video element whose Bind fills in width, height, controls, autoplay and preload
 * attributes and sets the tag to video. It also adds a poster URL built from the context's base
 * URL and the poster's media key and name, then hands off to the base binding.
 */
using System;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public class VideoElement : HtmlElement
    {
        public string PosterMediaKeyAndName { get; set; }

        public VideoElement()
        {
        }

        private VideoElement(VideoElement videoElement) : base(videoElement)
        {
            PosterMediaKeyAndName = videoElement.PosterMediaKeyAndName;
        }

        public override Node Clone()
        {
            return new VideoElement(this);
        }

        public override void Bind(BindContext context)
        {
            EnsureAttribute("width", new AttributeValue(AttributeBindName.Width, null, false, false));
            EnsureAttribute("height", new AttributeValue(AttributeBindName.Height, null, false, false));
            EnsureAttribute("controls", new AttributeValue(AttributeBindName.None, null, false, false) { BooleanAttribute = true });
            EnsureAttribute("autoplay", new AttributeValue() { BooleanAttribute = true });
            EnsureAttribute("preload", new AttributeValue(AttributeBindName.None, "metadata", false, false));
            TagName = "video";

            // The context is read only here, when a poster is set. With no poster or an empty base
            // URL, no poster attribute is written.
            if (!string.IsNullOrEmpty(PosterMediaKeyAndName))
            {
                string baseUrl = context.BaseUrl;
                if (!string.IsNullOrEmpty(baseUrl))
                {
                    // The poster is set by key rather than through EnsureAttribute, so binding the same
                    // instance twice replaces "poster" with the current value.
                    Attributes["poster"] = new AttributeValue(AttributeBindName.None, $"{baseUrl}{UrlEncodeWhiteSpace(PosterMediaKeyAndName)}", false, false);
                }
            }

            // This runs last so the base binding sees the attributes and tag name set above.
            base.Bind(context);
        }
    }
}
