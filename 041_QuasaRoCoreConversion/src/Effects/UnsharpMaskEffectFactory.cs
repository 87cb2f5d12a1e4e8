using QuasaRo.Core.Common.Conversion;

namespace QuasaRo.Core.Conversion.Effects
{
    /// <summary>
    /// UnsharpMask plugin factory.
    /// </summary>
    public class UnsharpMaskEffectFactory : ConversionEffectFactoryBase<UnsharpMaskEffect, UnsharpMaskEffectConfiguration>
    {
        /// <summary>
        /// Configure plugin factory with its configuration.
        /// </summary>
        /// <param name="factoryConfiguration">Plugin factory configuration as XML string.</param>
        public override void Configure(string factoryConfiguration)
        {
        }
    }
}
