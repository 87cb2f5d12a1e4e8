/*
 * Form for creating a user: name, both password entries and a well-formed e-mail address are
 * required, and IsApproved defaults to false.
 */
using System.ComponentModel.DataAnnotations;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
    public class CreateUserViewModel
    {
        [Required]
        public string Username { get; set; }

        [Required]
        public string Password { get; set; }

        [Required]
        public string RepeatPassword { get; set; }

        [Required]
        [EmailAddress]
        public string Email { get; set; }      
        public bool IsApproved { get; set; }
    }
}
