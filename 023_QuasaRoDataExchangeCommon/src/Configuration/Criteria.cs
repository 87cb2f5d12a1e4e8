using System;
using System.Linq;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using QuasaRo.Common.Data;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Criteria types
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum CriteriaTypes
    {
        /// <summary>
        /// Boolean metadata is true
        /// </summary>
        [EnumMember]
        IsTrue,
    }

    /// <summary>
    /// Criteria for including media assets
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class Criteria
    {
        /// <summary>
        /// Gets or sets the type.
        /// </summary>
        /// <value>
        /// The type.
        /// </value>
        [DataMember]
        [JsonProperty(PropertyName = "type")]
        public CriteriaTypes Type { get; set; }

        /// <summary>
        /// Gets or sets the boolean metadata definition identifier to look for.
        /// </summary>
        /// <value>
        /// The MD definition identifier.
        /// </value>
        [DataMember]
        [JsonProperty(PropertyName = "metadataDefId")]
        public int MdDefinitionId { get; set; }

        /// <summary>
        /// Initializes a new instance of the <see cref="Criteria" /> class.
        /// </summary>
        public Criteria()
        {

        }

         /// <summary>
         /// Only sets the type; MdDefinitionId stays 0 until assigned.
         /// </summary>
         public Criteria(CriteriaTypes type)
        {
            this.Type = type;
        }

        /// <summary>
        /// Evaluates the specified item.
        /// </summary>
        /// <param name="item">The item.</param>
        /// <returns>result bool</returns>
        public bool Evaluate(MediaItem item)
        {
            // Unknown criteria types evaluate to false rather than throwing.
            switch (this.Type)
            {
                case CriteriaTypes.IsTrue: return EvaluateIsTrue(item);
                default: return false;
            }
        }

        /// <summary>
        /// Throws on a null item, so Evaluate with IsTrue does not accept null.
        /// </summary>
        private bool EvaluateIsTrue(MediaItem item)
        {
            if (item == null)
            {
                throw new ArgumentNullException("item");
            }

            // Takes the first metadata entry with a matching definition id. A null metadata
            // collection or no match returns false.
            var md = item.Metadata?.FirstOrDefault(m => m.MetadataDefinitionId == this.MdDefinitionId);
            if (md == null)
            {
                return false;
            }

            switch (this.Type)
            {
                case CriteriaTypes.IsTrue:
                    // Only a real boxed bool counts; a string "true" or a numeric 1 evaluates to
                    // false, as does a null value.
                    if (md.Value?.GetType().Name == "Boolean")
                        return (bool)md.Value;
                    return false;
                    
                // Unreachable through Evaluate, which only calls this for IsTrue.
                default:
                    return false;
            }
        }
    }
}
