using QuasaRo.DataExchange.Common.Configuration;
using QuasaRo.InRiverPlugin.Common.Validation;

namespace QuasaRo.DataExchange.Common.Validation
{
    /// <summary>
    /// Validators can be chained: each receives the previous result as chainInput and returns the
    /// trigger type to pass on, starting from None.
    /// </summary>
    public interface ICacheEventValidator
    {
        /// <summary>
        /// Validates the specified data.
        /// </summary>
        /// <param name="data">The data.</param>
        /// <param name="parameter">The parameter.</param>
        /// <param name="chainInput">The chain input.</param>
        /// <returns></returns>
        TriggerType Validate(ValidationData data, long[] parameter, TriggerType chainInput = TriggerType.None);
    }
}
