using System.Security;

namespace QuasaRo.Installation.Lib.Xml
{
    /// <summary>
    /// Escapes text for use inside XML content or attribute values (&amp; &lt; &gt; &quot; &apos;).
    /// </summary>
    public static class XmlTextEncoder
    {
        public static string Encode(string text)
        {
            return text == null ? null : SecurityElement.Escape(text);
        }
    }
}
