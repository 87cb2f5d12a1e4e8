/*
 * How an element ends: no closing, self-closing or an end tag; None is 0.
 */
namespace QuasaRo.Common.Html
{
    public enum HtmlClosingTag
    {
        None,
        Self,
        End
    }
}
