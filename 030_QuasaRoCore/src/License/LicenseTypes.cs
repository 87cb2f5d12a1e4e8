/*
 * Kinds of license, numbered implicitly from zero in declared order.
 */
namespace QuasaRo.Core.License
{
    public enum LicenseTypes
    {
        Demo,
        Developer,
        StandAlone
    }
}
