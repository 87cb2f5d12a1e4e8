/*
 * Contract for objects that append their HTML output to a caller-supplied StringBuilder.
 */
using System.Text;

namespace QuasaRo.Common.Html
{
    public interface IHtmlWriter
    {
        void Write(StringBuilder sb);
    }
}
