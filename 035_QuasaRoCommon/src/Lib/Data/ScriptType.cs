/*
 * Three script kinds; General is 0 and so the default value.
 */
namespace QuasaRo.Common.Lib.Data
{
    public enum ScriptType
    {
        General,

        Table,

        Procedure
    }
}
