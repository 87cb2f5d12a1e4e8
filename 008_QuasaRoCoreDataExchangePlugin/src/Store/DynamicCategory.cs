using Newtonsoft.Json;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataExchangePlugin.Store
{
    /// <summary>
    /// Category as sent in a member value.
    /// </summary>
    public class DynamicCategory
    {
        [JsonProperty(PropertyName = "id")]
        public int Id { get; set; }

        [JsonProperty(PropertyName = "name")]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "parentId")]
        public int ParentId { get; set; }

        public DynamicCategory()
        {
        }

        public DynamicCategory(Category category)
        {
            Id = category.Id;
            Name = category.Name;
            ParentId = category.ParentId;
        }
    }
}
