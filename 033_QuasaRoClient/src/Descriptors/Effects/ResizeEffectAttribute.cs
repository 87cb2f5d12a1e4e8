/*
 * Property attribute that produces a ResizeEffect from the target size and mode.
 * IgnoreAreaOfInterest is copied onto the created effect.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Client.Descriptors.Effects
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = true)]
    public sealed class ResizeEffectAttribute : EffectAttribute
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public ResizeMode ResizeMode { get; set; }

        public bool IgnoreAreaOfInterest { get; set; }

        public ResizeEffectAttribute(int sortOrder = 1) : base(sortOrder)
        {
        }

        /// <summary>
        /// ResizeMode defaults to default(ResizeMode). IgnoreAreaOfInterest is not a constructor
        /// parameter, so it stays false unless set as a named argument.
        /// </summary>
        public ResizeEffectAttribute(int width,
                                     int height,
                                     ResizeMode resizeMode = default(ResizeMode),
                                     int sortOrder = 1) : this(sortOrder)
        {
            Width = width;
            Height = height;
            ResizeMode = resizeMode;
        }

        public override Effect CreateEffect()
        {
            return new ResizeEffect(Width, Height, ResizeMode)
            {
                IgnoreAreaOfInterest = IgnoreAreaOfInterest
            };
        }
    }
}
