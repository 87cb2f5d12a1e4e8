/*
 * Login input: the credentials, the return URL and the remember-me choice.
 */
namespace QuasaRo.Web.Security
{
    public interface ILoginModel
    {
        string Username { get; }
        string Password { get; }
        string ReturnUrl { get; }
        bool RememberMe { get; }
    }
}
