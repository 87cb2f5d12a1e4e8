/*
 * A text node that takes its content from a bound attribute value and renders it HTML-encoded, or
 * renders nothing when disabled or empty.
 */
using System;
using System.Collections.Generic;
using System.Net;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public class TextNode : Node
    {
        public AttributeBindName AttributeBindName { get; set; }

        public string Content { get; set; }

        public TextNode()
        {
        }

        public TextNode(AttributeBindName attributeBindName, string defaultContent = null)
        {
            AttributeBindName = attributeBindName;
            Content = defaultContent;
        }

        private TextNode(TextNode textNode) : base(textNode)
        {
            // A null source leaves both properties unset.
            if (textNode != null)
            {
                AttributeBindName = textNode.AttributeBindName;
                Content = textNode.Content;
            }
        }

        public override void Bind(BindContext context)
        {
            if (context == null)
            {
                return;
            }

            // Each non-null value whose key equals AttributeBindName replaces Content, so the last
            // match wins. With no match, the default content stays.
            foreach (KeyValuePair<AttributeBindName, string> attribute in context.Attributes)
            {
                if (AttributeBindName == attribute.Key && attribute.Value != null)
                {
                    Content = attribute.Value;
                }
            }
        }

        public override string ToString()
        {
            if (Disabled)
            {
                return string.Empty;
            }

            if (!string.IsNullOrEmpty(Content))
            {
                // Encoding keeps bound text from being read as markup; for example, "a<b" renders
                // as "a&lt;b".
                return WebUtility.HtmlEncode(Content);
            }

            return string.Empty;
        }

        public override Node Clone()
        {
            return new TextNode(this);
        }
    }
}
