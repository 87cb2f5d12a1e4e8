/*
 * A source child of a video element, rendered without a closing tag. Its src is the context's base
 * URL joined to the media's key and name, and its type attribute comes from Type.
 */
using System;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public class VideoSourceElement : HtmlElement
    {
        public string Type { get; set; }

        public string MediaKeyAndName { get; set; }

        public VideoSourceElement()
        {
            ClosingMode = ElementCloseMode.None;
        }

        /// <summary>
        /// This form prepares src with the Url binding name and leaves MediaKeyAndName unset.
        /// </summary>
        public VideoSourceElement(string type) : this()
        {
            Type = type;
            EnsureAttribute("src", new AttributeValue(AttributeBindName.Url, null, false, false));
        }

        public VideoSourceElement(string type, string mediaKeyAndName) : this()
        {
            Type = type;
            MediaKeyAndName = mediaKeyAndName;
        }

        public VideoSourceElement(VideoSourceElement element) : base(element)
        {
            ClosingMode = ElementCloseMode.None;
            Type = element.Type;
            MediaKeyAndName = element.MediaKeyAndName;
        }

        public override Node Clone()
        {
            return new VideoSourceElement(this);
        }

        public override void Bind(BindContext context)
        {
            base.Bind(context);

            // Without a base URL no src can be built, so the element is disabled and neither tag
            // name nor attributes are set.
            if (string.IsNullOrEmpty(context.BaseUrl))
            {
                Disabled = true;
                return;
            }

            TagName = "source";
            // For example, a base URL of "/media/" and a key of "k/clip.mp4" give "/media/"
            // followed by the whitespace-encoded key.
            EnsureAttribute("src", new AttributeValue(AttributeBindName.None, $"{context.BaseUrl}{UrlEncodeWhiteSpace(MediaKeyAndName)}", false, false));
            EnsureAttribute("type", new AttributeValue(AttributeBindName.None, Type, false, false));
        }
    }
}
