/*
 * Three log entry kinds; Info is 0 and so the default.
 */
namespace QuasaRo.Common.Lib.Data
{
    public enum ScriptLogTypes
    {
        Info,
        Success,
        Failure
    }
}
