using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// An application allowed to call QuasaRo (OAuth client / SDK key). Password is only sent in,
    /// never read back.
    /// </summary>
    [Serializable]
    public class ClientIdentity : IItem<string>
    {
        /// <summary>
        /// Claim type under which global roles and vault access are granted to a client.
        /// </summary>
        public const string ClientIdentityClaimType = "http://schemas.quasaro.se/ws/2016/identity/claims/clientidentity";

        public string Id { get; set; }

        public string ApplicationName { get; set; }

        public string Author { get; set; }

        public string Password { get; set; }

        public string RedirectUrl { get; set; }

        public bool AllowImpersonate { get; set; }
    }
}
