namespace QuasaRo.Web.Security
{
    /// <summary>
    /// The user whose claims are wanted and how that user signed in.
    /// </summary>
    public class ValidateUserAndGetClaimsRequest
    {
        public ValidateUserAndGetClaimsRequest()
        {
        }

        public ValidateUserAndGetClaimsRequest(string username, AuthenticationMethod authenticationMethod)
        {
            Username = username;
            AuthenticationMethod = authenticationMethod;
        }

        public string Username { get; set; }
        public AuthenticationMethod AuthenticationMethod { get; set; }
    }
}
