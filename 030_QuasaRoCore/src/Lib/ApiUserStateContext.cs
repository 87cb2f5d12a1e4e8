/*
 * Pushes an ApiUserState for a user as the current context and checks the current one for a client
 * identity.
 */
namespace QuasaRo.Core.Lib
{
    using System;
    using QuasaRo.Common.Data;

    public class ApiUserStateContext : Context<ApiUserState>
    {
        public ApiUserStateContext(IUser currentUser) : base(new ApiUserState(currentUser))
        {
        }

        /// <summary>
        /// Check source out clientIdName client or machine name
        /// </summary>
        public static bool HasClientIdentityClaim(string clientIdName)
        {
            // False when no ApiUserState context is current or its user lacks the claim.
            if (Context<ApiUserState>.CurrentContext == null || Context<ApiUserState>.CurrentContext.Instance?.HasClientIdentityClaim != true)
                return false;

            // An empty name accepts any client; otherwise the user name must match ignoring case,
            // so "BUILD-PC" matches "build-pc".
            if (string.IsNullOrEmpty(clientIdName))
                return true;

            return Context<ApiUserState>.CurrentContext?.Instance?.UserName?.Equals(clientIdName, StringComparison.InvariantCultureIgnoreCase) == true;
        }
    }
}
