using System.ComponentModel.DataAnnotations;
using QuasaRo.UI.Mvc.Resources;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// Login form model. Username and Password fail validation when null or empty, with error
    /// messages from the Account resources.
    /// </summary>
    public class LoginUser
    {
        /// <summary>
        /// Gets or sets the username
        /// </summary>
        [Required(ErrorMessageResourceName = "LoginUser_Username_Required_Error", ErrorMessageResourceType = typeof(Account), AllowEmptyStrings = false)]
        public string Username { get; set; }

        /// <summary>
        /// Gets or sets the password
        /// </summary>
        [Required(ErrorMessageResourceName="LoginUser_Password_Required_Error", ErrorMessageResourceType = typeof( Account ), AllowEmptyStrings = false)]
        [DataType(DataType.Password)]
        public string Password { get; set; }

        public string ReturnUrl { get; set; }

        /// <summary>
        /// Gets or sets a value indicating whether to remember the user
        /// </summary>
        [Display(ResourceType = typeof(Account), Name ="LoginUser_RememberMe_Label")]
        public bool RememberMe { get; set; }
    }
}
