/*
 * Keeps the vault list for an import batch and lazily picks the selected vault from it. The choice
 * is cached until either the list or the selected id changes. Vaults assigned here are kept in a
 * private list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
	[Serializable]
	public class ImportModel : IVaultListModel
	{
		private List<Vault> _vaults;
		public List<Vault> Vaults
		{
			get
			{
				return this._vaults;
			}
			set
			{
				if (this._vaults != value)
				{
					// An empty list is stored as null, so readers only need a null check.
					if (value == null || value.Count == 0)
					{
						this._vaults = null;
					}
					else
					{
						// Wraps the items in a new list so later changes to the caller's list do
						// not affect this model.
						List<Vault> newCollection = new List<Vault>();
						newCollection.AddRange(value);
						this._vaults = newCollection;
					}
					// A new list can make the cached vault stale, so it is cleared and picked
					// again on next read.
					_selectedVault = null;
				}
			}
		}

		private List<StorageLicenseAgreement> _activeStorageLicensAgreement;
		public List<StorageLicenseAgreement> ActiveStorageLicensAgreement => _activeStorageLicensAgreement ?? (_activeStorageLicensAgreement = new List<StorageLicenseAgreement>());

		public Guid BatchId { get; set; }

		private int _selectedVaultId;
		public int SelectedVaultId
		{
			get { return this._selectedVaultId; }
			set
			{
				if (this._selectedVaultId != value)
				{
					this._selectedVaultId = value;
					_selectedVault = null;
				}
			}
		}

		private Vault _selectedVault;
		public Vault SelectedVault
		{
			get
			{
				// If no vault matches SelectedVaultId, the first vault is used. The result is null
				// only when Vaults is null or empty.
				return _selectedVault ?? (_selectedVault = Vaults?.FirstOrDefault(v => v.Id == SelectedVaultId) ??
				                                           Vaults?.FirstOrDefault());
			}
		}
	}
}
