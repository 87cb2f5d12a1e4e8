/*
 * Password and RepeatPassword carry [Required], so MVC model validation rejects them when empty.
 * Id and Message are unvalidated strings.
 */
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Models
{
    public class ChangePasswordViewModel
    {
        public string Id { get; set; }
        [Required]
        public string Password { get; set; }
        [Required]
        public string RepeatPassword { get; set; }
        public string Message { get; set; }
    }
}
