/*
 * Search query sent as the PUT body by SearchItems. These classes carry no DataContract, so the
 * shared settings camel-case their property names (Filter becomes "filter") and omit null members.
 * NoEscape is the one member with an explicit name, "noescape". A filter holds fields, and each
 * field holds values.
 */
using Newtonsoft.Json;
using System.Linq.Expressions;

namespace QuasaRo.Vidispine.Common.Data
{
    public class ItemSearchDocument : DocumentBase
    {
        public SearchFilterType[] Filter { get; set; }
    }

    public class SearchFilterType
    {
        public string Operation { get; set; }
        public string Name { get; set; }
        public SearchFieldType[] Field { get; set; }
    }

    public class SearchFieldType
    {
        public string Target { get; set; }
        public string Name { get; set; }
        public ItemSearchValueType[] Value { get; set; }
    }

    public class ItemSearchValueType
    {
        public string Value { get; set; }
        public bool? Minimum { get; set; }
        public bool? Maximum { get; set; }
        [JsonProperty("noescape")]
        public bool? NoEscape { get; set; }
        public float? Boost { get; set; }
    }
}
