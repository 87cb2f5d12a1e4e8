using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Defines when an event action should be done on a media item
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum TriggerType
    {
        /// <summary>
        /// None
        /// </summary>
        [EnumMember]
        None = 0,
        /// <summary>
        /// Created
        /// </summary>
        [EnumMember]
        Create,
        /// <summary>
        /// Updated
        /// </summary>
        [EnumMember]
        Update,
        /// <summary>
        /// Removed
        /// </summary>
        [EnumMember]
        Delete
    }

    /// <summary>
    /// Settings parsed from JSON. The configuration is pushed by control components to client plugins that can readily use the settings
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class QuasaRoSettings
    {


        /// <summary>
        /// Gets or sets the connection strings.
        /// </summary>
        /// <value>
        /// The connection strings.
        /// </value>
        [JsonProperty(PropertyName = "connectionStrings")]
        [DataMember]
        public QuasaRoConnectionStrings ConnectionStrings
        {
            // None of the settings members are marked Required, so absent JSON keys keep the
            // values the constructor created.
            get; set;
        }

        /// <summary>
        /// Gets or sets the Exchange members.
        /// </summary>
        /// <value>
        /// The members.
        /// </value>
        [JsonProperty(PropertyName = "members")]
        [DataMember]
        public List<DataExchangeMember> Members
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the criterias.
        /// </summary>
        /// <value>
        /// The criterias.
        /// </value>
        [JsonProperty(PropertyName = "criterias")]
        [DataMember]
        public List<Criteria> Criterias
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the triggers.
        /// </summary>
        /// <value>
        /// The triggers.
        /// </value>
        [JsonProperty(PropertyName = "triggers")]
        [DataMember]
        public List<QuasaRoTrigger> Triggers
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the default language.
        /// </summary>
        /// <value>
        /// The default language.
        /// </value>
        [JsonProperty(PropertyName = "defaultLanguage")]
        [DataMember]
        public string DefaultLanguage
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets a value indicating whether [include categories].
        /// </summary>
        /// <value>
        ///   <c>true</c> if [include categories]; otherwise, <c>false</c>.
        /// </value>
        [JsonProperty(PropertyName = "includeCategories")]
        [DataMember]
        public bool IncludeCategories
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the name of the created at client MDD.
        /// </summary>
        /// <value>
        /// The name of the created at client MDD.
        /// </value>
        [JsonProperty(PropertyName = "createdAtClientMddName")]
        [DataMember]
        public string CreatedAtClientMddName
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the media formats.
        /// </summary>
        /// <value>
        /// The media formats.
        /// </value>
        [JsonProperty(PropertyName = "mediaFormats")]
        [DataMember]
        public List<int> MediaFormats
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the media item identifier query.
        /// </summary>
        /// <value>
        /// The media item identifier query.
        /// </value>
        [JsonProperty(PropertyName = "mediaItemIdQuery")]
        [DataMember]
        public string MediaItemIdQuery
        {
            get; set;
        }

        /// <summary>
        /// Gets or sets the publish identifier.
        /// </summary>
        /// <value>
        /// The publish identifier.
        /// </value>
        [JsonProperty(PropertyName = "publishIdentifier")]
        [DataMember]
        public string PublishIdentifier
        {
            get; set;
        }

        /// <summary>
        /// Authentication block; its DataMember names are fixed in QuasaroAuthentication, so
        /// renaming those properties keeps the contract stable.
        /// </summary>
        [JsonProperty(PropertyName = "quasaroAuthentication")]
        [DataMember]
        public QuasaroAuthentication IvAuthentication { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="QuasaRoSettings"/> class.
        /// </summary>
        public QuasaRoSettings()
        {
            // Defaults here mean a freshly created or partly deserialised instance has non-null
            // collections. MediaFormats is not initialised and stays null unless supplied. An
            // explicit JSON null still overwrites these defaults.
            ConnectionStrings = new QuasaRoConnectionStrings();
            Members = new List<DataExchangeMember>();
            Criterias = new List<Criteria>();
            Triggers = new List<QuasaRoTrigger>();
            IvAuthentication = new QuasaroAuthentication();
        }

        /// <summary>
        /// List of outbound members
        /// </summary>
        /// <value>
        /// The outbound members.
        /// </value>
        public List<DataExchangeMember> OutboundMembers
        {
            // Builds a new list on every read, so adding to the result does not change Members; a
            // null Members throws here.
            get
            {
                // Bidirectional members appear in both the outbound and the inbound list. None is
                // in neither.
                return Members.Where(m => m.Direction == MemberDirectionTypes.Outbound || m.Direction == MemberDirectionTypes.Bidirectional).ToList();
            }
        }

        /// <summary>
        /// List of inbound members
        /// </summary>
        /// <value>
        /// The inbound members.
        /// </value>
        public List<DataExchangeMember> InboundMembers 
        { 
            get 
            { 
                // Example: members with directions Inbound, Outbound and Bidirectional give two
                // inbound and two outbound entries.
                return Members.Where(m => m.Direction == MemberDirectionTypes.Inbound || m.Direction == MemberDirectionTypes.Bidirectional).ToList();
            }
        }
    }
}
