/*
 * Models one HTML element with named attributes and child nodes, fills attribute values from a
 * BindContext and writes the element as markup. Bind walks the tree top-down and overwrites
 * DefaultValue on every attribute whose BindValue matches a context key. ToString then renders
 * recursively, checks tag and attribute names and chooses how to close the element. Bind changes
 * attribute objects in place, so a template that will be reused is cloned before binding.
 */
using QuasaRo.Common.Extensions;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace QuasaRo.Common.Data.Display
{
    [Serializable]
    public class HtmlElement : Node
    {
        public string TagName { get; set; }

        public Dictionary<string, AttributeValue> Attributes = new Dictionary<string, AttributeValue>();

        private ElementCloseMode _closingMode;

        public ElementCloseMode ClosingMode
        {
            get => _closingMode;
            set => _closingMode = value;
        }


        private List<Node> _childNodes;
        /// <summary>
        /// Created on first access; the other members read _childNodes directly, so checking for
        /// children does not allocate a list.
        /// </summary>
        public List<Node> ChildNodes { get { return _childNodes ?? (_childNodes = new List<Node>()); } }



        public HtmlElement()
        { }

        /// <summary>
        /// The attribute dictionary and its AttributeValue objects are copies, so binding the copy
        /// leaves the original as it was. Child nodes are cloned.
        /// </summary>
        public HtmlElement(HtmlElement htmlElement)
            : base(htmlElement)
        {
            TagName = htmlElement.TagName;
            Attributes = htmlElement.Attributes.ToDictionary(pair => pair.Key, pair => new AttributeValue(pair.Value));
            ClosingMode = htmlElement.ClosingMode;
            if (htmlElement._childNodes != null && htmlElement._childNodes.Count > 0)
            {
                foreach (var childNode in htmlElement.ChildNodes)
                {
                    var clone = childNode.Clone();
                    ChildNodes.Add(clone);
                }
            }
        }

        public override void Bind(BindContext context)
        {
            base.Bind(context);
            if (context != null)
            {
                foreach (var contextAttribute in context.Attributes)
                {
                    // Several attributes may share one bind name, and all of them receive the
                    // context value; attributes bound to a name absent from the context keep their
                    // DefaultValue.
                    foreach (var attributeValue in Attributes.Where(pair => pair.Value.BindValue == contextAttribute.Key))
                    {
                        attributeValue.Value.DefaultValue = contextAttribute.Value;
                    }
                }
            }
            if (_childNodes == null)
            {
                return;
            }
            foreach (var node in _childNodes)
            {
                node.Bind(context);
            }
        }

        internal bool IsValidName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return false;
            }
            // Accepts a letter followed by letters, digits, dots, colons or hyphens, in either
            // case: "data-x" and "svg:rect" pass, "1a" and "on click" fail.
            return Regex.IsMatch(name, "^(?<!xml)[a-z][a-z\\d\\.\\:-]*$", RegexOptions.IgnoreCase);
        }

        public override string ToString()
        {
            if (Disabled)
            {
                return string.Empty;
            }

            if (!IsValidName(TagName))
            {
                throw new ApplicationException("TagName " + TagName + " is not a valid tagname");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("<" + TagName);
            foreach (var pair in Attributes)
            {
                // Attribute names are lowercased for output, while TagName is written as given.
                var attribute = pair.Key.ToLower();

                if (!IsValidName(attribute))
                {
                    throw new ApplicationException("Attribute name " + attribute + " is not a valid attribute name");
                }
                // Boolean attributes render as the bare name. Otherwise the value is written
                // HTML-encoded when it is non-empty or DisplayIfEmpty is set, an empty Required
                // value throws, and any other empty attribute is left out. Example: src "x.png" on
                // an img with SelfClosing renders <img src="x.png" />.
                if (pair.Value.BooleanAttribute)
                {
                    sb.Append(" " + attribute);
                }
                else if (!string.IsNullOrEmpty(pair.Value.DefaultValue) || pair.Value.DisplayIfEmpty)
                {
                    sb.Append(" " + attribute + "=\"" + WebUtility.HtmlEncode(pair.Value.DefaultValue) + "\"");
                }
                else if (pair.Value.Required)
                {
                    throw new Exception("Attribute " + attribute + " is required");
                }
            }

            List<Node> enabledChildNodes = null;
            if (_childNodes != null && _childNodes.Count > 0)
            {
                enabledChildNodes = _childNodes.Where(x => !x.Disabled).ToList();
            }

            // Only enabled children decide whether a body is written; once it is, every child in
            // the list is appended through its ToString.
            if (enabledChildNodes != null && enabledChildNodes.Count > 0)
            {
                sb.Append(">");
                foreach (var childNode in this.ChildNodes)
                {
                    sb.Append(childNode);
                }
                sb.Append("</" + TagName + ">");
            }
            else
            {
                // With no enabled children the closing mode picks the form: ClosingTag gives
                // <p></p>, SelfClosing gives <br /> and None leaves just <br>.
                switch (ClosingMode)
                {
                    case ElementCloseMode.ClosingTag:
                        sb.Append("></" + TagName + ">");
                        break;
                    case ElementCloseMode.SelfClosing:
                        sb.Append(" />");
                        break;
                    case ElementCloseMode.None:
                        sb.Append(">");
                        break;
                }
            }

            return sb.ToString();
        }

        public override Node Clone()
        {
            return new HtmlElement(this);
        }
        /// <summary>
        /// Manual conversion of all whitespaces in url-strings to "%20" which is safer
        /// than URLEncode which encodes completely to UTF-8 (first step towards translations)
        /// </summary>
        /// <param name="s">string that will be parsed (mainly URLs)</param>
        /// <returns>url-string with all spaces removed, "%20" is used in the place of spaces</returns>
        public static string UrlEncodeWhiteSpace(string s)
        {
            if (string.IsNullOrEmpty(s))
                return s;
            // Only the space character is replaced: "a b" becomes "a%20b", while tabs and other
            // characters pass through unchanged.
            return s.Replace(" ", "%20");
        }

        /// <summary>
        /// Keeps an existing entry for the name. Keys use the dictionary's default ordinal,
        /// case-sensitive string comparison.
        /// </summary>
        public void EnsureAttribute(string name, AttributeValue value)
        {
            if (Attributes.ContainsKey(name))
                return;

            Attributes.Add(name, value);
        }
        public void EnsureAttribute(string name, string defaultValue)
        {
            // The created value is unbound and optional, and it is omitted from output when empty.
            AttributeValue value = new AttributeValue(AttributeBindName.None, defaultValue, false, false);
            EnsureAttribute(name, value);
        }

    }
}
