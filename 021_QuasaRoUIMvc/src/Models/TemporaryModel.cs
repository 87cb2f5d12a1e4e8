/*
 * Serializable view model holding the vault list and the vault chosen on the temporary page.
 */
using System;
using System.Collections.Generic;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Query;

namespace QuasaRo.UI.Mvc.Models
{
    [Serializable]
    public class TemporaryModel
    {
        private List<Vault> _vaults;
        public Vault SelectedVault { get; set; }

        public List<Vault> Vaults
        {
            get { return _vaults; }

            set
            {
                if (_vaults != value)
                {
                    // An empty list is stored as null and any other list is copied, so later
                    // changes to the caller's list do not reach the model.
                    if (value == null || value.Count == 0)
                    {
                        _vaults = null;
                        return;
                    }

                    var list = new List<Vault>();
                    list.AddRange(value);
                    _vaults = list;
                }
            }
        }
    }
}
