/*
 * Login form model. DataAnnotations require a username and password, with messages taken from the
 * Account resources. It also carries the return URL, the remember-me choice, the external login
 * providers and whether registration is offered.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using QuasaRo.Web.Security;
using Microsoft.Owin.Security;
using DataType = System.ComponentModel.DataAnnotations.DataType;

namespace QuasaRo.UI.Mvc.Models;

public class LoginModel : ILoginModel
{
    /// <summary>
    /// Required with AllowEmptyStrings false rejects null, empty and whitespace-only input.
    /// </summary>
    [Required(ErrorMessageResourceName = "LoginUser_Username_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    public string Username { get; set; }

    [Required(ErrorMessageResourceName = "LoginUser_Password_Required_Error", ErrorMessageResourceType = typeof(Resources.Account), AllowEmptyStrings = false)]
    [DataType(DataType.Password)]
    public string Password { get; set; }

    public string ReturnUrl { get; set; }

    [Display(ResourceType = typeof(Resources.Account), Name = "LoginUser_RememberMe_Label")]
    public bool RememberMe { get; set; }

    public List<AuthenticationDescription> LoginProviders { get; set; }

    public bool AllowRegister { get; set; }
}
