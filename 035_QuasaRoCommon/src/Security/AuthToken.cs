using System;

namespace QuasaRo.Common.Security
{
    /// <summary>
    /// Credentials carried in an encrypted auth token (see AuthTokenUtil).
    /// </summary>
    public class AuthToken
    {
        public string Username { get; set; }

        public string Password { get; set; }

        public string ActAs { get; set; }

        /// <summary>
        /// When the token was made; UTC now for a new token.
        /// </summary>
        public DateTime TimeStamp { get; set; } = DateTime.UtcNow;
    }
}
