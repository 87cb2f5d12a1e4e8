/*
 * Query string key for the IVAuthorization value, lowercase unlike the HttpHeaders constant.
 */
namespace QuasaRo.Common.Security
{
    public static class QueryStringKeys
    {
        public const string IVAuthorization = "ivauthorization";
    }
}
