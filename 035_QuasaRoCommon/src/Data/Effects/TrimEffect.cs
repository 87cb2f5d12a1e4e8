/*
 * Describes a trim as start and stop positions held as doubles. It has equality with a tolerance,
 * a hash and a text form.
 */
using Newtonsoft.Json;
using System;

namespace QuasaRo.Common.Data.Effects
{
    [Serializable]
    public class TrimEffect : Effect
    {
        [JsonProperty]
        public double Start { get; set; }
        [JsonProperty]
        public double Stop { get; set; }

        public TrimEffect()
        {
        }

        public TrimEffect(double start, double stop)
        {
            Start = start;
            Stop = stop;
        }

        public override object Clone()
        {
            return new TrimEffect { Start = Start, Stop = Stop };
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

            if (obj.GetType() != typeof(TrimEffect))
            {
                return false;
            }

            return Equals((TrimEffect)obj);
        }

        public bool Equals(TrimEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }

            // Two trims are equal when both positions differ by less than 0.001: Start 1.0 and
            // 1.0005 match, while 1.0 and 1.002 do not.
            return Math.Abs(other.Start - Start) < 0.001 && Math.Abs(other.Stop - Stop) < 0.001;


        }

        public override int GetHashCode()
        {
            unchecked
            {
                // unchecked lets the multiply-and-XOR of the two doubles' hashes wrap instead of
                // throwing.
                return (Start.GetHashCode() * 397) ^ Stop.GetHashCode();
            }
        }

        #endregion

        public override string ToString()
        {
            // The numbers are formatted with the current culture, so the decimal separator can
            // differ between machines.
            return "TrimEffect{Start:" + Start + ",Stop:" + Stop + "}";
        }

    }
}
