/*
 * Username and password pair used for the current user and the SDK user.
 */
namespace QuasaRo.Client.Configuration
{
    public class CredentialsOptions
    {
        public string Username { get; set; }

        public string Password { get; set; }
    }
}
