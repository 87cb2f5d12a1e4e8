/*
 * Registration form model whose DataAnnotations do all of its validation. Every text field is
 * required, with messages and labels from the Account resources, and RecaptchaId carries no
 * validation.
 */
using System.ComponentModel.DataAnnotations;
using QuasaRo.Web.Security;
using DataType = System.ComponentModel.DataAnnotations.DataType;

namespace QuasaRo.UI.Mvc.Models;

public class RegisterViewModel : IRegisterUserModel
{
    /// <summary>
    /// The username must be 3 to 30 characters long, and a length failure reuses the required-field
    /// message.
    /// </summary>
    [Required(ErrorMessageResourceName = "RegisterViewModel_Username_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    [StringLength(30, ErrorMessageResourceName = "RegisterViewModel_Username_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), MinimumLength = 3)]
    [Display(ResourceType = typeof(Resources.Account), Name = "UsernameLabel")]
    public string Username { get; set; }

    /// <summary>
    /// EmailAddress checks only the format, and both failures show the same message.
    /// </summary>
    [Required(ErrorMessageResourceName = "RegisterViewModel_email_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    [EmailAddress(ErrorMessageResourceName = "RegisterViewModel_email_Required_Error", ErrorMessageResourceType = typeof(Resources.Account))]
    [Display(ResourceType = typeof(Resources.Account), Name = "EmailLabel")]
    [DataType(DataType.EmailAddress)]
    public string Email { get; set; }

    /// <summary>
    /// The password must be 7 to 100 characters long, so a 6-character password fails with the
    /// required-field message.
    /// </summary>
    [Required(ErrorMessageResourceName = "RegisterViewModel_Password_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    [StringLength(100, ErrorMessageResourceName = "RegisterViewModel_Password_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), MinimumLength = 7)]
    [Display(ResourceType = typeof(Resources.Account), Name = "PasswordLabel")]
    [DataType(DataType.Password)]
    public string Password { get; set; }

    /// <summary>
    /// Compare needs an exact match with Password, and a mismatch also shows the required-field
    /// message.
    /// </summary>
    [Required(ErrorMessageResourceName = "RegisterViewModel_PasswordConfim_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    [Display(ResourceType = typeof(Resources.Account), Name = "ConfirmPasswordLabel")]
    [Compare("Password", ErrorMessageResourceName = "RegisterViewModel_PasswordConfim_Required_Error", ErrorMessageResourceType = typeof(Resources.Account))]
    [DataType(DataType.Password)]
    public string ConfirmPassword { get; set; }

    public string RecaptchaId { get; set; }
}
