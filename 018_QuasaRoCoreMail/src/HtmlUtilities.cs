/*
 * Flattens an HTML string into plain text by parsing it with HtmlAgilityPack and walking the node
 * tree recursively. ConvertTo and ConvertContentTo call each other: the document and elements
 * descend into their children, text nodes are written after entity decoding, and p and br elements
 * emit a CRLF before any content. Node types other than document, text and element, such as
 * comments, produce nothing.
 */
using System.IO;
using HtmlAgilityPack;

namespace QuasaRo.Core.Mail
{
    internal static class HtmlUtilities
    {
        public static string ConvertToPlainText(string html)
        {
            var doc = new HtmlDocument();
            doc.LoadHtml(html);

            var sw = new StringWriter();
            ConvertTo(doc.DocumentNode, sw);
            sw.Flush();
            return sw.ToString();
        }

        private static void ConvertTo(HtmlNode node, TextWriter outText)
        {
            switch (node.NodeType)
            {
                case HtmlNodeType.Document:
                    ConvertContentTo(node, outText);
                    break;

                case HtmlNodeType.Text:
                    // script and style must be suppressed
                    string parentName = node.ParentNode.Name;
                    if ((parentName == "script") || (parentName == "style"))
                        break;

                    // get text
                    var html = ((HtmlTextNode)node).Text;

                    // is it in fact a special closing node output as text?
                    if (HtmlNode.IsOverlappedClosingElement(html))
                        break;

                    // check the text is meaningful and not a bunch of whitespaces
                    if (html.Trim().Length > 0)
                    {
                        // Whitespace-only text is skipped, but meaningful text is written
                        // untrimmed, so its surrounding spaces survive; entities such as &amp; are
                        // decoded to &.
                        outText.Write(HtmlEntity.DeEntitize(html));
                    }
                    break;

                case HtmlNodeType.Element:
                    switch (node.Name)
                    {
                        case "p":
                            // treat paragraphs as crlf
                            outText.Write("\r\n");
                            break;
                        // A br gives the same line break as the start of a paragraph; nothing is
                        // written at the closing tag of either.
                        case "br":
                            outText.Write("\r\n");
                            break;
                    }

                    if (node.HasChildNodes)
                    {
                        ConvertContentTo(node, outText);
                    }
                    break;
            }
        }

        private static void ConvertContentTo(HtmlNode node, TextWriter outText)
        {
            foreach (HtmlNode subnode in node.ChildNodes)
            {
                ConvertTo(subnode, outText);
            }
        }
    }
}
