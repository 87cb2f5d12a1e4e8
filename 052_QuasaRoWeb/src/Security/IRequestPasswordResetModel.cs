/*
 * Password reset request input holding only the email address.
 */
namespace QuasaRo.Web.Security
{
    public interface IRequestPasswordResetModel
    {
        string EmailAddress { get; set; }
    }
}
