/*
 * Kinds of resource a renderer may reference, with JavaScript as 0.
 */
namespace QuasaRo.Common.Html
{
    public enum RenderResourceType
    {
        JavaScript,
        Stylesheet
    }
}
