/*
 * Holds unsharp-mask settings that XML serialization maps to attributes.
 */
using System.Xml.Serialization;

namespace QuasaRo.Core.Conversion.Effects
{
    public class UnsharpMaskEffectConfiguration
    {
        /// <summary>
        /// Radius accepts fractions; amount and threshold take whole numbers only.
        /// </summary>
        [XmlAttribute("radius")]
        public double Radius { get; set; }

        [XmlAttribute("amount")]
        public int Amount { get; set; }

        [XmlAttribute("threshold")]
        public int Threshold { get; set; }
    }
}
