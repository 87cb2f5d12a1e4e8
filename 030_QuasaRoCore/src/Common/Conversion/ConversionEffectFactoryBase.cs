/*
 * Generic base for effect factories: CreateEffect deserializes an XML configuration string into
 * TEffectConfiguration and attaches it to a fresh TEffect.
 */
using System;
using QuasaRo.Common.Lib.Xml.Serialization;

namespace QuasaRo.Core.Common.Conversion
{
    public abstract class ConversionEffectFactoryBase<TEffect, TEffectConfiguration> : IConversionEffectFactory
        where TEffect : IConversionEffect<TEffectConfiguration>
        where TEffectConfiguration : class
    {
        public abstract void Configure(string factoryConfiguration);

        public IConversionEffect CreateEffect(string effectConfiguration)
        {
            var configuration = XmlSerializerUtil.DeserializeFromXml<TEffectConfiguration>(effectConfiguration);
            // Activator.CreateInstance<T> needs a public parameterless constructor on TEffect, and
            // every call yields a new instance.
            var effect = Activator.CreateInstance<TEffect>();
            effect.Configuration = configuration;
            return effect;
        }
    }
}
