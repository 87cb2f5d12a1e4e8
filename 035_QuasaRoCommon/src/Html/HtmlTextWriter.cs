/*
 * A text child of HtmlTagWriter. Its text is HTML-encoded when written, so markup characters show
 * literally rather than becoming tags.
 */
namespace QuasaRo.Common.Html
{
    using System.Net;
    using System.Text;

    public class HtmlTextWriter : IHtmlWriter
    {
        private readonly string _text;

        public HtmlTextWriter(string text)
        {
            _text = text;
        }

        public void Write(StringBuilder sb)
        {
            sb.Append(WebUtility.HtmlEncode(_text));
        }
    }
}
