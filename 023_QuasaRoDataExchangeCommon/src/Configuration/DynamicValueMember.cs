using System;
using System.Runtime.Serialization;
using Newtonsoft.Json;

namespace QuasaRo.DataExchange.Common.Configuration
{
    /// <summary>
    /// A configured member together with its value, as exchanged in messages
    /// </summary>
    [Serializable]
    [DataContract(Namespace = "http://www.valnomex.se/dataexchange/v1/")]
    public class DynamicValueMember
    {
        [JsonProperty(PropertyName = "name")]
        [DataMember]
        public string Name { get; set; }

        [JsonProperty(PropertyName = "type")]
        [DataMember]
        public DataExchangeMemberTypes Type { get; set; }

        [JsonProperty(PropertyName = "memberId")]
        [DataMember]
        public int MemberId { get; set; }

        [JsonProperty(PropertyName = "direction")]
        [DataMember]
        public MemberDirectionTypes Direction { get; set; }

        [JsonProperty(PropertyName = "value")]
        [DataMember]
        public object Value { get; set; }

        public DynamicValueMember()
        {
        }

        public DynamicValueMember(DataExchangeMember member)
        {
            Name = member.Name;
            Type = member.Type;
            MemberId = member.MemberId;
            Direction = member.Direction;
        }
    }
}
