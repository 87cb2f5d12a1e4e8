using Newtonsoft.Json;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataExchangePlugin.Store
{
    /// <summary>
    /// Vault as sent in a member value.
    /// </summary>
    public class DynamicVault
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        public DynamicVault()
        {
        }

        public DynamicVault(Vault vault)
        {
            Id = vault.Id;
            Name = vault.Name;
        }
    }
}
