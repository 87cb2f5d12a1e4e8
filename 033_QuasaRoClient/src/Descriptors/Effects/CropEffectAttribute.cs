/*
 * Property attribute that produces a CropEffect from X, Y, Width and Height. These default to 0
 * unless passed to the constructor or set as named arguments.
 */
using System;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class CropEffectAttribute : EffectAttribute
    {
        public int X { get; set; }

        public int Y { get; set; }

        public int Width { get; set; }

        public int Height { get; set; }

        public CropEffectAttribute(int sortOrder = 1) : base(sortOrder)
        {
        }

        public CropEffectAttribute(int x,
                                   int y,
                                   int width,
                                   int height,
                                   int sortOrder = 1) : this(sortOrder)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// The effect takes the four values in the same order as the constructor, for example (10,
        /// 20, 300, 200) for a 300×200 region at 10,20.
        /// </summary>
        public override Effect CreateEffect()
        {
            return new CropEffect(X, Y, Width, Height);
        }
    }
}
