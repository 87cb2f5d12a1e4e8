// Stand-in for the maker's XML helper (XmlUtil.MergeXml), which no registry serves.
// Merges a source element into a destination element: attributes are copied over, each source child is merged
// into the destination child with the same name and identifying attribute (name, key, path, id, type), or
// appended when there is none.
using System.Linq;
using System.Xml;

namespace Beldavia.Lib.Xml
{
    public static class XmlUtil
    {
        private static readonly string[] KeyAttributes = { "name", "key", "path", "id", "type" };

        public static bool MergeXml(XmlElement destination, XmlElement source)
        {
            if (destination == null || source == null || destination.Name != source.Name)
            {
                return false;
            }
            Merge(destination, source);
            return true;
        }

        private static void Merge(XmlElement destination, XmlElement source)
        {
            foreach (XmlAttribute attribute in source.Attributes)
            {
                destination.SetAttribute(attribute.LocalName, attribute.NamespaceURI, attribute.Value);
            }
            foreach (XmlNode child in source.ChildNodes)
            {
                var element = child as XmlElement;
                if (element == null)
                {
                    if (child.NodeType == XmlNodeType.Text || child.NodeType == XmlNodeType.CDATA)
                    {
                        destination.InnerText = child.Value;
                    }
                    continue;
                }
                var match = FindMatch(destination, element);
                if (match != null)
                {
                    Merge(match, element);
                }
                else
                {
                    destination.AppendChild(destination.OwnerDocument.ImportNode(element, true));
                }
            }
        }

        private static XmlElement FindMatch(XmlElement parent, XmlElement element)
        {
            var key = KeyAttributes.FirstOrDefault(element.HasAttribute);
            return parent.ChildNodes.OfType<XmlElement>().FirstOrDefault(
                e => e.Name == element.Name && (key == null ? !KeyAttributes.Any(e.HasAttribute) : e.GetAttribute(key) == element.GetAttribute(key)));
        }
    }
}
