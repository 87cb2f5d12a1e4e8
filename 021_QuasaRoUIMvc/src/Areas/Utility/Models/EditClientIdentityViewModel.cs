/*
 * View models for editing client identities. The edit model maps the public fields in both
 * directions, the subclass adds a required Secret that becomes the identity's Password, and a
 * separate model carries a new secret entered twice.
 */
using System.ComponentModel.DataAnnotations;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Utility.Models
{
  public class EditClientIdentityViewModel
  {
    public EditClientIdentityViewModel()
    {
    }

    /// <summary>
    /// The stored password is never copied in, so a ClientIdentityViewModel built from an identity
    /// starts without a Secret.
    /// </summary>
    public EditClientIdentityViewModel(ClientIdentity c)
    {
      Id = c.Id;
      AllowImpersonate = c.AllowImpersonate;
      ApplicationName = c.ApplicationName;
      Author = c.Author;
      RedirectUrl = c.RedirectUrl;
    }

    public string RedirectUrl { get; set; }
    public string Author { get; set; }
    public string ApplicationName { get; set; }
    public bool AllowImpersonate { get; set; }

    [Required]
    public string Id { get; set; }

    /// <summary>
    /// IsGlobalAdmin is copied neither by the constructor nor by ToClientIdentity.
    /// </summary>
    public bool IsGlobalAdmin { get; set; }

    public virtual ClientIdentity ToClientIdentity()
    {
      return new ClientIdentity
             {
               Id = Id,
               AllowImpersonate = AllowImpersonate,
               ApplicationName = ApplicationName,
               RedirectUrl = RedirectUrl,
               Author = Author
             };
    }
  }

  public class ClientIdentityViewModel : EditClientIdentityViewModel
  {
    [Required]
    public string Secret { get; set; }

    public ClientIdentityViewModel()
    {
    }

    public ClientIdentityViewModel(ClientIdentity c) : base(c)
    {
    }

    public override ClientIdentity ToClientIdentity()
    {
      var c = base.ToClientIdentity();
      c.Password = Secret;
      return c;
    }

  }

  public class ClientIdentityChangePasswordViewModel
  {
    [Required]
    public string Id { get; set; }

    [Required]
    public string Secret { get; set; }

    /// <summary>
    /// Required only checks that a value is present; nothing here compares SecretRepeat with
    /// Secret.
    /// </summary>
    [Required]
    public string SecretRepeat { get; set; }
  }
}
