/*
 * Names of the two authorization schemes, one for tickets and one for tokens.
 */
namespace QuasaRo.Common.Security
{
    public static class IVAuthorizationSchemes
    {
        public const string IVAuthTicket = "IVAuthTicket";
        public const string IVAuthToken = "IVAuthToken";
    }
}
