using QuasaRo.Client;
using QuasaRo.Common.Security;

namespace QuasaRo.Core.Common.Client
{
    public static class ClientFactory
    {
        /// <summary>
        /// Public setter; bootstrap assigns it from the container and dispose clears it.
        /// </summary>
        public static IClientFactory Instance { get; set; }

        /// <summary>
        /// Gets a client instance for the current user.
        /// </summary>
        public static QuasaRo.Client.Client GetCurrentUserClient()
        {
            // Throws NullReferenceException when Instance has not been set.
            return Instance.GetCurrentUserClient();
        }

        /// <summary>
        /// Gets a general app client meant for operations without a user
        /// context.
        /// </summary>
        /// <returns>QuasaRo.Client.Client</returns>
        public static QuasaRo.Client.Client GetSdkClient()
        {
            // Same precondition as GetCurrentUserClient: Instance must be set.
            return Instance.GetSdkClient();
        }
    }
}
