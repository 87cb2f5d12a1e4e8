/*
 * Property attribute that produces a CompressionQualityEffect with the given byte value.
 */
using System;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class CompressionQualityEffectAttribute : EffectAttribute
    {
        public byte Value { get; set; }

        /// <summary>
        /// Uses the parameterless base constructor, so SortOrder starts at 1 unless it is set as a
        /// named argument.
        /// </summary>
        public CompressionQualityEffectAttribute(byte value)
        {
            Value = value;
        }

        public override Effect CreateEffect()
        {
            return new CompressionQualityEffect(Value);
        }
    }
}
