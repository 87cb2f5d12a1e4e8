/*
 * Contract for a model that carries a list of collections.
 */
using QuasaRo.Common.Data;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models
{
    public interface ICollectionListModel
    {
        List<Collection> Collections { get; set; }
    }
}
