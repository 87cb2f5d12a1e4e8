using System.Runtime.Serialization;

namespace QuasaRo.DataExchange.Common.Messages
{
    /// <summary>
    /// Instruct client how to prioritize the cache
    /// </summary>
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public enum UpdateTypes
    {
        /// <summary>
        /// Complete client configuration should be replaced with json settings
        /// </summary>
        [EnumMember]
        JsonConfiguration,

        /// <summary>
        /// Selected instance settings should be replaced. Note that mediaformat collection is replaced instead of merged at this stage
        /// </summary>
        [EnumMember]
        InstanceSettings
    }
}
