/*
 * Factory contract for clients acting as the current user or as the SDK user.
 */
namespace QuasaRo.Client
{
    public interface IClientFactory
    {
        Client GetCurrentUserClient();

        Client GetSdkClient();
    }
}
