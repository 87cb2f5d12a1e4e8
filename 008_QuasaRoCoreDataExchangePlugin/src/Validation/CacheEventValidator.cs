/*
 * Base cache-event validator: it ignores every input and returns TriggerType's zero value, leaving
 * derived classes to override Validate.
 */
using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.DataExchange.Common.Validation;
using ValidationData = QuasaRo.InRiverPlugin.Common.Validation.ValidationData;

namespace QuasaRo.Core.DataExchangePlugin.Validation
{
    public class CacheEventValidator : ICacheEventValidator
    {
        public virtual TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput = TriggerType.None)
        {
            return 0;
        }
    }
}
