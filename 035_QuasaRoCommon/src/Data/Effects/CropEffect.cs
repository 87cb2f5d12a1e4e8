/*
 * Describes a crop rectangle as an integer offset and size. It has value equality over all four
 * fields, a matching hash and a short text form.
 */
using Newtonsoft.Json;
using System;
using System.Drawing;

namespace QuasaRo.Common.Data.Effects
{
    [Serializable]
    public class CropEffect : Effect
    {
        [JsonProperty]
        public int X { get; set; }
        [JsonProperty]
        public int Y { get; set; }
        [JsonProperty]
        public int Width { get; set; }
        [JsonProperty]
        public int Height { get; set; }

        public CropEffect()
        {
        }

        public CropEffect(int x, int y, int width, int height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public CropEffect(Rectangle rectangle) : this(rectangle.X, rectangle.Y, rectangle.Width, rectangle.Height)
        {
        }

        public override object Clone()
        {
            return new CropEffect { X = X, Y = Y, Width = Width, Height = Height };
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

            // Because of the exact type check, subclasses never compare equal.
            if (obj.GetType() != typeof(CropEffect))
            {
                return false;
            }

            return Equals((CropEffect)obj);
        }

        public override int GetHashCode()
        {
            // unchecked lets the multiplications wrap instead of throwing in checked builds.
            // Example: X=1, Y=2, W=3, H=4 gives 1, then 1*397 XOR 2 = 399, then 399*397 XOR 3 =
            // 158400, then 158400*397 XOR 4 = 62884804.
            unchecked
            {
                int result = X;
                result = (result * 397) ^ Y;
                result = (result * 397) ^ Width;
                result = (result * 397) ^ Height;
                return result;
            }
        }

        public bool Equals(CropEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // All four fields must match exactly; a crop at the same offset with a different size
            // is a different effect.
            return other.X == X && other.Y == Y && other.Width == Width && other.Height == Height;
        }
        #endregion
		
        public override string ToString()
        {
            // Example output: CropEffect{X:1,Y:2,W:3,H:4}.
            return "CropEffect{X:" + X + ",Y:" + Y + ",W:" + Width + ",H:" + Height + "}";
        }


    }
}
