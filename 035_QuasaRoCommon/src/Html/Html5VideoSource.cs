/*
 * One video source: Src, or else MediaKeyAndName, gives its URL, and Type gives its type
 * attribute.
 */
namespace QuasaRo.Common.Html
{
    using System;

    [Serializable]
    public class Html5VideoSource
    {
        public string Type { get; set; }

        public string MediaKeyAndName { get; set; }

        public string Src { get; set; }
    }
}
