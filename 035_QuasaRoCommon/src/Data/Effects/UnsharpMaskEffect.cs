using Newtonsoft.Json;
using System;

namespace QuasaRo.Common.Data.Effects
{
    /// <summary>
    /// Sharpens the image using an unsharp mask.
    /// </summary>
    /// <remarks>
    /// Value ranges
    /// 
    ///             null < QuasaRo <= Photoshop <= Skycastle ImageResizer
    ///         
    /// Radius:     null < QuasaRo  < Skycastle ImageResizer < Photoshop
    ///             
    ///         Notes: For all other tools radius (sigma) is calculated based on the image resolution 
    ///         so that too small values do not have effect on large image and too large values do not cause 
    ///         artifacts on small images.
    /// 
    /// Amount:     null < Skycastle ImageResizer < Photoshop < QuasaRo
    /// 
    /// Threshold:  null < QuasaRo  <= Skycastle ImageResizer <= Photoshop
    /// </remarks>
    [Serializable]
    public class UnsharpMaskEffect : Effect
    {
        [JsonProperty]
        public double Radius { get; set; }
        [JsonProperty]
        public int Amount { get; set; }
        [JsonProperty]
        public int Threshold { get; set; }

        /// <summary>
        /// Defaults are radius 1.0, amount 100, threshold 5.
        /// </summary>
        public UnsharpMaskEffect()
        {
            Radius = 1.0;
            Amount = 100;
            Threshold = 5;
        }

        public UnsharpMaskEffect(double radius, int amount, int threshold)
        {
            Radius = radius;
            Amount = amount;
            Threshold = threshold;
        }

        public override object Clone()
        {
            return new UnsharpMaskEffect
            {
                Radius = Radius,
                Amount = Amount,
                Threshold = Threshold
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

            if (obj.GetType() != typeof(UnsharpMaskEffect))
            {
                return false;
            }

            return Equals((UnsharpMaskEffect)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int result = Radius.GetHashCode();
                result = (result * 397) ^ Amount;
                result = (result * 397) ^ Threshold;
                return result;
            }
        }

        public bool Equals(UnsharpMaskEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Radius is compared exactly as a double, unlike TrimEffect's tolerance.
            return other.Radius == Radius && other.Amount == Amount && other.Threshold == Threshold;
        }
        #endregion
		
        public override string ToString()
        {
            return "UnsharpMaskEffect{Radius:" + Radius + " pixels ,Amount:" + Amount + " % ,Threshold:" + Threshold + " levels}";
        }
        
    }
}
