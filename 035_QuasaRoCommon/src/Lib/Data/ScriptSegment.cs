/*
 * Three script segments, Pre, Main and Post, numbered 0 to 2.
 */
namespace QuasaRo.Common.Lib.Data
{
    public enum ScriptSegment
    {
        Pre,
        Main,
        Post
    }
}
