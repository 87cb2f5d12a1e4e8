/*
 * Describes who performed an action, by kind and name, and provides one shared actor for work the
 * system performs itself.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.Core.Common.Data
{
    [JsonObject(NamingStrategyType = typeof(CamelCaseNamingStrategy))]
    public class Actor
    {
        /// <summary>
        /// Single shared instance with public setters, so changing its properties changes it for
        /// every holder.
        /// </summary>
        public static readonly Actor SystemActor = new Actor
        {
            Name = "System",
            Type = ActorType.System
        };

        public ActorType Type { get; set; }

        public string Name { get; set; }
    }
}
