/*
 * Index page data: a translated greeting and the user's agreements.
 */
using System.Collections.Generic;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.UI.Mvc.Areas.Consent.Models
{
  public class DefaultViewModel
  {
    public string ConsentUserGreetingMessage { get; set; }

    public List<ConsentUserAgreement> ConsentUserAgreements { get; set; }
  }
}
