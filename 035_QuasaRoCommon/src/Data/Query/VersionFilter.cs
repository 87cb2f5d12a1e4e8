/*
 * Three version selections; Current is 0 and so the default.
 */
namespace QuasaRo.Common.Data.Query
{
    public enum VersionFilter
    {
        Current,

        All,

        Unused
    }
}
