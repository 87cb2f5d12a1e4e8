/*
 * Backs every step of the duplicate-content page: the form inputs with their validation, the
 * posted step, the vault details loaded for confirmation, and the running job with recent
 * completed runs.
 */
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.UI.Mvc.Areas.Utility.Controllers
{
    public class DuplicateContentViewModel
    {
        public List<Vault> Vaults { get; set; }

        [System.ComponentModel.DataAnnotations.Display(Name = "Vault")]
        [System.ComponentModel.DataAnnotations.Required]
        public int SelectedVaultId { get; set; }

        /// <summary>
        /// Range rejects zero and negatives. The controller also requires the value to be above the
        /// vault's current item count.
        /// </summary>
        [System.ComponentModel.DataAnnotations.Display(Name = "Target number of assets in selected vault")]
        [System.ComponentModel.DataAnnotations.Range(1, int.MaxValue)]
        public int TargetCountInSelectedVault { get; set; }

        public DuplicateContentViewState State { get; set; }
        
        public VaultStatistics VaultStatistics { get; set; }

        public Vault SelectedVault { get; set; }
        public DbBatchJob RunningJob { get; set; }
        public List<DbBatchJob> JobHistory { get; set; }
    }
}
