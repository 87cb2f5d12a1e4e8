using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;

namespace QuasaRo.Core.PlusProcessorPlugin
{
    /// <summary>
    /// Carries one or more object ids; the list is never null after construction, but JSON can
    /// assign null to it.
    /// </summary>
    public class IdArgument
    {
        public IdArgument()
        {
            Ids = new List<int>();
        }

        public IdArgument(int id) : this()
        {
            Ids.Add(id);
        }
        public IdArgument(IEnumerable<int> ids) : this()
        {
            Ids.AddRange(ids);
        }

        [JsonProperty(PropertyName = "ids", Required = Required.AllowNull)]
        public List<int> Ids { get; set;}

        /// <summary>
        /// The first id; an empty list yields 0.
        /// </summary>
        [JsonIgnore]
        public int Id => Ids.FirstOrDefault();

        /// <summary>
        /// An empty Ids list prints as "objectIds=[]"; ids [3,7] print as "objectIds=[3,7]".
        /// </summary>
        public override string ToString()
        {
            var idsstr = Ids.Count > 1
                ? Ids.Select(i => i.ToString()).Aggregate((i1, i2) => i1 + "," + i2)
                : string.Join(",", Ids);

            return $"objectIds=[{idsstr}]";
        }
    }
}
