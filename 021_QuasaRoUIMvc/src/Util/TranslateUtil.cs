using System;
using System.Text.RegularExpressions;
using System.Web;

namespace QuasaRo.UI.Mvc.Util
{
    public static class TranslateUtil
    {
        private static readonly Regex LinkRegex = new Regex(@"\[([^\]]+)\]\(([^)\s]+)\)", RegexOptions.Compiled);
        private static readonly Regex ArgRegex = new Regex(@"^\{(\d+)\}$", RegexOptions.Compiled);

        /// <summary>
        /// Turns a translated text into html: the text is html-encoded, [Link text](url) becomes a
        /// link, a url written {n} is args[n], and line breaks become &lt;br /&gt;.
        /// </summary>
        public static string ExpandMarkdown(string text, params object[] args)
        {
            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            string html = HttpUtility.HtmlEncode(text);
            html = LinkRegex.Replace(html, m =>
            {
                string url = HttpUtility.HtmlDecode(m.Groups[2].Value);
                var arg = ArgRegex.Match(url);
                if (arg.Success && args != null && int.Parse(arg.Groups[1].Value) < args.Length)
                {
                    url = Convert.ToString(args[int.Parse(arg.Groups[1].Value)]);
                }
                return $"<a href=\"{HttpUtility.HtmlAttributeEncode(url)}\">{m.Groups[1].Value}</a>";
            });
            return html.Replace("\r\n", "\n").Replace("\n", "<br />");
        }
    }
}
