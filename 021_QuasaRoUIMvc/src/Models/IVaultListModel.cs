/*
 * Contract for a model that carries a list of vaults.
 */
using QuasaRo.Common.Data;
using System.Collections.Generic;

namespace QuasaRo.UI.Mvc.Models
{
    public interface IVaultListModel
    {
        List<Common.Data.Vault> Vaults { get; set; }
    }
}
