/*
 * Sources a license can come from, with explicit fixed int values.
 */
namespace QuasaRo.Core.License
{
    public enum LicenseSources
    {
        Valnomex = 0,
        Episerver = 1
    }
}
