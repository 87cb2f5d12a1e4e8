/*
 * Contract for getting, force-renewing and clearing a cached auth token.
 */
namespace QuasaRo.Client.Authentication
{
    public interface IAuthTokenUtil
    {
        string GetAuthToken();

        string GetAuthToken(bool forceRenew);

        void ClearAuthToken();
    }
}
