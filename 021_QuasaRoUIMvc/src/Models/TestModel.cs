/*
 * Serializable application model that adds a list of vaults for a view.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.UI.Mvc.Models
{
    [Serializable]
    public class TestModel : ApplicationModel
    {
        public IList<Vault> Vaults { get; set; }
    }
}
