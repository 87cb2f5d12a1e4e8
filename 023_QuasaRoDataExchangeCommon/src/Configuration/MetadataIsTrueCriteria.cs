using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// Metadata isTrue criteria implementation
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class MetadataIsTrueCriteria : Criteria
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="MetadataIsTrueCriteria"/> class.
        /// </summary>
        public MetadataIsTrueCriteria() : base(CriteriaTypes.IsTrue)
        {

        }
    }
}
