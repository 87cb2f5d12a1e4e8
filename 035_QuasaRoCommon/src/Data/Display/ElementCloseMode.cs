/*
 * Three ways an element can be closed; ClosingTag is 0 and so the default.
 */
namespace QuasaRo.Common.Data.Display
{
    public enum ElementCloseMode
    {
        ClosingTag,

        SelfClosing,

        None
    }
}
