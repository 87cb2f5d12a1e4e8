/*
 * Form for setting a user's password; both entries are required, while UserId, UserName and
 * Message carry context and feedback.
 */
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class ChangePasswordViewModel
    {
        public string UserId { get; set; }
        public string UserName { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string RepeatPassword { get; set; }
        public string Message { get; set; }
    }
}
