using System.Collections.Generic;
using QuasaRo.Common.Data;

namespace QuasaRo.UI.Mvc.Models
{
    /// <summary>
    /// The vault dialog: the vault, the resource key of the message shown before deleting it and
    /// the metadata definitions a vault can use as fields.
    /// </summary>
    public class VaultModel
    {
        public Vault Vault { get; set; }

        public string VaultDeleteMessageKey { get; set; }

        public List<MetadataDefinition> AvailableMetadataDefinitions { get; set; }
    }
}
