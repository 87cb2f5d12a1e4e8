using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Models
{
    /// <summary>
    /// Enum for available implementations of DataExchange agents
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum DataExchangeTypes
    {
        /// <summary>
        /// DataExchange 1.0
        /// </summary>
        [EnumMember]
        DataExchangeV1 = 1
    }
}
