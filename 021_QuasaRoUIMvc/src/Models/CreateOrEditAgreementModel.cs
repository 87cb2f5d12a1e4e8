/*
 * Holds an Agreement together with a non-generic IDictionary of legal bases.
 */
using System.Collections;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    public class CreateOrEditAgreementModel
    {
        public Agreement Agreement { get; set; }
        public IDictionary LegalBasisDictionary { get; set; }

    }
}
