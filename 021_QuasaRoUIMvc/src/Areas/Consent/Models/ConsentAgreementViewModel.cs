/*
 * Form post for one agreement: consent agreement id plus chosen status.
 */
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Consent.Models
{
  public class ConsentAgreementViewModel
  {
    public int Id { get; set; }
    public ConsentStatus Status { get; set; }
  }
}
