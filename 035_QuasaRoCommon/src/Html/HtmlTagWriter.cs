/*
 * Builds one HTML element in memory and serializes it. Attributes live in a name-to-value
 * dictionary, and children are other writers (nested tags or text) kept in order. ToString or
 * Write emits the opening tag, the children and the closing form chosen at construction. Names and
 * values are HTML-encoded on output, and a null value produces a bare attribute such as controls.
 */
namespace QuasaRo.Common.Html
{
    using System;
    using System.Collections.Generic;
    using System.Net;
    using System.Text;

    public class HtmlTagWriter : IHtmlWriter
    {
        private readonly string _tagName;

        private readonly HtmlClosingTag _closingTag;

        private readonly IList<IHtmlWriter> _children = new List<IHtmlWriter>();

        private readonly Dictionary<string, string> _attributes = new Dictionary<string, string>();

        public HtmlTagWriter(string tagName, HtmlClosingTag closingTag = HtmlClosingTag.End)
        {
            _tagName = tagName;
            _closingTag = closingTag;
        }

        /// <summary>
        /// Null or empty values are skipped entirely and leave no attribute. SetAttribute, by
        /// contrast, writes a bare attribute for null.
        /// </summary>
        public void SetIfExists(string attributeName, string attributeValue)
        {
            if (string.IsNullOrEmpty(attributeValue))
            {
                return;
            }

            SetAttribute(attributeName, attributeValue);
        }

        /// <summary>
        /// True adds a bare attribute and false removes it, so boolean flags never appear as
        /// name="False".
        /// </summary>
        public void SetAttribute(string attributeName, bool value)
        {
            if (value)
            {
                SetAttribute(attributeName);
            }
            else
            {
                RemoveAttribute(attributeName);
            }
        }

        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }

        public void Write(StringBuilder sb)
        {
            sb.Append("<" + _tagName);

            foreach (var key in _attributes.Keys)
            {
                sb.Append(" " + WebUtility.HtmlEncode(key));

                if (_attributes[key] is not null)
                {
                    sb.Append("=\"" + WebUtility.HtmlEncode(_attributes[key]) + "\"");
                }
            }

            // None writes only the opening tag, and Self closes it with "/>". Children are written
            // only for End, and AppendChild refuses to add children to the other two forms.
            switch (_closingTag)
            {
                case HtmlClosingTag.None:
                    sb.Append(">");
                    break;
                case HtmlClosingTag.Self:
                    sb.Append("/>");
                    break;
                case HtmlClosingTag.End:
                    sb.Append(">");

                    if (_children.Count > 0)
                    {
                        foreach (var child in _children)
                        {
                            child.Write(sb);
                        }
                    }

                    sb.Append("</" + _tagName + ">");
                    break;
                default:
                    throw new ArgumentOutOfRangeException();
            }
        }

        /// <summary>
        /// Setting an existing name replaces its value, so a later call wins. For example,
        /// SetStandardAttributes may write class and a renderer can then overwrite it.
        /// </summary>
        public void SetAttribute(string name, string value = null)
        {
            if (_attributes.ContainsKey(name))
            {
                _attributes[name] = value;
            }
            else
            {
                _attributes.Add(name, value);
            }
        }

        /// <summary>
        /// Returns the new child so the caller can keep setting its attributes after it has been
        /// attached.
        /// </summary>
        public HtmlTagWriter AppendChild(string tagName, HtmlClosingTag closingTag = HtmlClosingTag.End)
        {
            if (_closingTag != HtmlClosingTag.End)
            {
                throw new NotSupportedException($"Cannot append child to tag with closing tag {_closingTag}");
            }

            var tag = new HtmlTagWriter(tagName, closingTag);
            _children.Add(tag);
            return tag;
        }

        public void AppendText(string text)
        {
            _children.Add(new HtmlTextWriter(text));
        }

        public void RemoveAttribute(string name)
        {
            if (_attributes.ContainsKey(name))
            {
                _attributes.Remove(name);
            }
        }
    }
}
