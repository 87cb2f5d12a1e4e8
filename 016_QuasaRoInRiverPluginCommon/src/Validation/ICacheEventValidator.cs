/*
 * Validators take event data and long parameters and return a TriggerType; chainInput defaults to
 * None.
 */
using QuasaRo.InRiverPlugin.Common.Models;

namespace QuasaRo.InRiverPlugin.Common.Validation
{
    public interface ICacheEventValidator
    {
      TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput = TriggerType.None); 
    }
}
