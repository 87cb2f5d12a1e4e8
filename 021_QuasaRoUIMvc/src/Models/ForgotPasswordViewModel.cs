/*
 * Implements IRequestPasswordResetModel with one email property, which validation requires and
 * checks for email format.
 */
using System.ComponentModel.DataAnnotations;
using QuasaRo.Web.Security;

namespace QuasaRo.UI.Mvc.Models
{
    public class ForgotPasswordViewModel : IRequestPasswordResetModel
    {
        [Required]
        [EmailAddress]
        public string EmailAddress { get; set; }
    }
}
