/*
 * Reading page data: the agreement and its file URL.
 */
using QuasaRo.Core.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Consent.Models
{
  public class ReadAgreementViewModel
  {
    public ConsentUserAgreement ConsentUserAgreement { get; set; }

    public string AgreementFileUrl { get; set; }
  }
}
