/*
 * Name of the header carrying the IVAuthorization value; the QueryStringKeys constant is the
 * lowercase form.
 */
namespace QuasaRo.Common.Security
{
    public static class HttpHeaders
    {
        public const string IVAuthorization = "IVAuthorization";
    }
}
