namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// The conversion effect factory interface.
    /// </summary>
    public interface IConversionEffectFactory
    {
        /// <summary>
        /// Set configuration.
        /// </summary>
        /// <param name="factoryConfiguration">A valid XML configuration string or <see langword="null"/></param>
        void Configure(string factoryConfiguration);

        /// <summary>
        /// Creates a new <see cref="IConversionEffect"/>
        /// </summary>
        /// <param name="effectConfiguration">
        /// The configuration for the <see cref="IConversionEffect"/>.
        /// </param>
        /// <returns>The created conversion effect.</returns>
        IConversionEffect CreateEffect(string effectConfiguration);

    }
}
