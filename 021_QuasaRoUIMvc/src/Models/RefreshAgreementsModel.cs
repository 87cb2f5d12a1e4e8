/*
 * Holds a list of agreement data for one view.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models;

public class RefreshAgreementsModel
{
    public IList<AgreementListData> Agreements { get; set; }
}
