using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Member types
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum DataExchangeMemberTypes
    {
        /// <summary>
        /// String
        /// </summary>
        [EnumMember]
        String,

        /// <summary>
        /// Boolean
        /// </summary>
        [EnumMember]
        Boolean,

        /// <summary>
        /// Integer
        /// </summary>
        [EnumMember]
        Integer,

        /// <summary>
        /// IEnumerable
        /// </summary>
        [EnumMember]
        Array,

        /// <summary>
        /// Controlled value list
        /// </summary>
        [EnumMember]
        CVL,

        /// <summary>
        /// Key/value pair
        /// </summary>
        [EnumMember]
        StringMap,

        /// <summary>
        /// Locale string
        /// </summary>
        [EnumMember]
        LocaleString,

        /// <summary>
        /// Meta data
        /// </summary>
        [EnumMember]
        Metadata = 100,

        /// <summary>
        /// Boolean depending on whether it has a category or not
        /// </summary>
        [EnumMember]
        CategoryExists = 105,

        /// <summary>
        /// Identifier of first category (useful for CVLs)
        /// </summary>
        [EnumMember]
        Category = 106,

        /// <summary>
        /// Identifiers of category including parent categories (useful for CVLs)
        /// </summary>
        [EnumMember]
        AutoIncludedCategory = 107,

        /// <summary>
        /// Agreement
        /// </summary>
        [EnumMember]
        Agreement = 110,

        /// <summary>
        /// Vault
        /// </summary>
        [EnumMember]
        Vault = 120,

        /// <summary>
        /// Metadata holding several values, sent as the whole metadata
        /// </summary>
        [EnumMember]
        MultiValuedMetadata = 200,

        /// <summary>
        /// Boolean telling whether the item is in the category named by the member id
        /// </summary>
        [EnumMember]
        IsInCategory = 201,

        /// <summary>
        /// Category of the item sent without being a configured member
        /// </summary>
        [EnumMember]
        IncludedCategory = 202,

        /// <summary>
        /// Metadata holding a comma separated list of categories
        /// </summary>
        [EnumMember]
        CategoryList = 108
    }

    /// <summary>
    /// Direction for member attributes
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum MemberDirectionTypes
    {
        /// <summary>
        /// No directions
        /// </summary>
        [EnumMember]
        None,

        /// <summary>
        /// Outbound direction
        /// </summary>
        [EnumMember]
        Outbound,

        /// <summary>
        /// Inbound direction
        /// </summary>
        [EnumMember]
        Inbound,

        /// <summary>
        /// Bi-directional
        /// </summary>
        [EnumMember]
        Bidirectional
    }

    /// <summary>
    /// Data exchange member attribute model class
    /// </summary>
    [System.Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class DataExchangeMember
    {
        /// <summary>
        /// Gets or sets the name.
        /// </summary>
        /// <value>
        /// The name.
        /// </value>
        [JsonProperty(PropertyName = "name")]
        [DataMember]
        public string Name { get; set; }

        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [JsonProperty(PropertyName = "type")]
        [DataMember]
        public DataExchangeMemberTypes Type { get; set; }

        /// <summary>
        /// Gets or sets the member identifier.
        /// </summary>
        /// <value>
        /// The member identifier.
        /// </value>
        [JsonProperty(PropertyName = "memberId")]
        [DataMember]
        public int MemberId { get; set; }

        /// <summary>
        /// Gets or sets the direction.
        /// </summary>
        /// <value>
        /// The direction.
        /// </value>
        [JsonProperty(PropertyName = "direction")]
        [DataMember]
        public MemberDirectionTypes Direction { get; set; }

        /// <summary>
        /// If you want to specify a JQuery to run on this as a part of a JObject
        /// </summary>
        /// <value>
        /// The json query.
        /// </value>
        [JsonProperty(PropertyName = "jsonQuery")]
        [DataMember]
        public string JsonQuery { get; set; }
    }
}
