/*
 * Contract for a model that carries a list of Meta entries.
 */
using QuasaRo.Common.Data;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models
{
    public interface IMetaModel
    {
        List<Meta> MetaList { get; set; }
    }
}
