namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// The conversion effect interface.
    /// </summary>
    /// <typeparam name="TEffectConfiguration">
    /// The configuration for the conversion effect.
    /// </typeparam>
    public interface IConversionEffect<TEffectConfiguration> : IConversionEffect
    {
        /// <summary>
        /// Get or set the configuration for the conversion effect.
        /// </summary>
        TEffectConfiguration Configuration { get; set; }
    }
}
