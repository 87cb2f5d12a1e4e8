namespace QuasaRo.Core.Common.Conversion
{
    /// <summary>
    /// Non-generic base of <see cref="IConversionEffect{TEffectConfiguration}"/>: what an
    /// <see cref="IConversionEffectFactory"/> creates.
    /// </summary>
    public interface IConversionEffect
    {
    }
}
