/*
 * Property attribute that produces an UnsharpMaskEffect from a radius, an amount and a threshold.
 */
using System;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class UnsharpMaskEffectAttribute : EffectAttribute
    {
        public double Radius { get; set; }

        public int Amount { get; set; }

        public int Threshold { get; set; }

        /// <summary>
        /// Without explicit values, the effect uses radius 1.0, amount 100 and threshold 5.
        /// </summary>
        public UnsharpMaskEffectAttribute(int sortOrder = 1) : this(1.0, 100, 5, sortOrder)
        {
        }

        public UnsharpMaskEffectAttribute(double radius, int amount, int threshold, int sortOrder = 1) : base(sortOrder)
        {
            Radius = radius;
            Amount = amount;
            Threshold = threshold;
        }

        public override Effect CreateEffect()
        {
            return new UnsharpMaskEffect(Radius, Amount, Threshold);
        }
    }
}
