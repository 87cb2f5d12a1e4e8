/*
 * Registration input holding the new user's name, password and email.
 */
namespace QuasaRo.Web.Security
{
    public interface IRegisterUserModel
    {
        string Username { get; set; }
        string Password { get; set; }
        string Email { get; set; }
    }
}
