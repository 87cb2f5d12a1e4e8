/*
 * Outbound event carrying only a media item id as a string. Parse records any JSON failure as an
 * ERROR result in the given context and returns null, so callers check both.
 */
using QuasaRo.InRiverPlugin.Common.Models;
using Newtonsoft.Json;

namespace QuasaRo.InRiverPlugin.Common.ServiceBus
{
    public class InRiverOutboundEvent
    {
        [JsonProperty(PropertyName = "mediaItemId", Required = Required.Always)]
        public string MediaItemId { get; set; }

        public static InRiverOutboundEvent Parse(MethodCallContext ctx, string json)
        {
            try
            {
                return JsonConvert.DeserializeObject<InRiverOutboundEvent>(json);
            }
            catch (JsonException e)
            {
                ctx.Errors.Add(new MethodResult { Status = "ERROR", Message = e.Message });
            }

            return null;
        }
    }
}
