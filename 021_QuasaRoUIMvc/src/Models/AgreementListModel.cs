/*
 * Pairs a list of AgreementListData with an array of the selected agreement ids.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class AgreementListModel
    {
        public int[] SelectedAgreementIds { get; set; }
        public IList<AgreementListData> Agreements { get; set; }
    }
}
