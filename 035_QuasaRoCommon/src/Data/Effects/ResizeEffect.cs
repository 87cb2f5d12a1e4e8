/*
 * Describes a resize to a target width and height with a ResizeMode and a flag for skipping the
 * area of interest. It also gives a derived aspect ratio, value equality and a text form. The
 * constructors use ScaleToFit when no mode is given and leave IgnoreAreaOfInterest false, while
 * Clone copies the flag.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;
using System.Runtime.Serialization;

namespace QuasaRo.Common.Data.Effects
{
    [Serializable]
    public class ResizeEffect : Effect
    {
        [JsonProperty]
        public int Width { get; set; }
        [JsonProperty]
        public int Height { get; set; }
        [JsonProperty]
        public ResizeMode ResizeMode { get; set; }

        /// <summary>
        /// Derived from Width and Height and kept out of data contract serialization. Example: 800
        /// by 600 gives 1.333; a Height of 0 returns 0.0 instead of the Infinity or NaN that double
        /// division would give.
        /// </summary>
        [IgnoreDataMember]
        public double AspectRatio
        {
            get
            {
                if (Height != 0)
                {
                    return (double)Width / Height;
                }
                return 0.0;

            }
        }

        /// <summary>
        /// Incidates if the area of interest is used on this resize
        /// </summary>
        [JsonProperty]
        public bool IgnoreAreaOfInterest { get; set; }

        public ResizeEffect()
        {
            Width = 0;
            Height = 0;
            ResizeMode = ResizeMode.ScaleToFit;
        }

        public ResizeEffect(int width, int height, ResizeMode resizeMode = ResizeMode.ScaleToFit)
        {
            Width = width;
            Height = height;
            ResizeMode = resizeMode;
        }

        /// <summary>
        /// Takes the width and height from a System.Drawing.Size.
        /// </summary>
        public ResizeEffect(Size size, ResizeMode resizeMode = ResizeMode.ScaleToFit) : this(size.Width, size.Height, resizeMode)
        {
        }

        public override object Clone()
        {
            return new ResizeEffect
            {
                Width = Width,
                Height = Height,
                ResizeMode = ResizeMode,
                IgnoreAreaOfInterest = IgnoreAreaOfInterest
            };
        }

        #region Equals and GetHashCode implementation

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals(this, obj))
            {
                return true;
            }

            if (obj.GetType() != typeof(ResizeEffect))
            {
                return false;
            }

            return Equals((ResizeEffect)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiply-and-XOR chain wrap on overflow. All four fields that
            // Equals compares feed the hash, so equal effects hash equally.
            unchecked
            {
                int result = Width;
                result = (result * 397) ^ Height;
                result = (result * 397) ^ ResizeMode.GetHashCode();
                result = (result * 397) ^ IgnoreAreaOfInterest.GetHashCode();
                return result;
            }
        }

        public bool Equals(ResizeEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Equal only when size, mode and the area-of-interest flag all match; Equals on the
            // enum values compares those values.
            return other.Width == Width && other.Height == Height && Equals(other.ResizeMode, ResizeMode) &&
                other.IgnoreAreaOfInterest == IgnoreAreaOfInterest;
        }
        #endregion
        public override string ToString()
        {
            return $"ResizeEffect{{W:{Width},H:{Height},RM:{ResizeMode}{(IgnoreAreaOfInterest ? ",IgnoreAreaOfInterest" : "")})";
        }

    }
}
