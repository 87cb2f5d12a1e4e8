/*
 * Three embed resize choices; Default is 0, the value when unset.
 */
namespace QuasaRo.Common.Html
{
    public enum EmbedResizeMode
    {
        Default,

        ScaleToFit,

        ScaleToFill
    }
}
