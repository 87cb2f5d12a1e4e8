using Newtonsoft.Json;

namespace QuasaRo.Common.Data.Effects
{

    /// <summary>
    /// Specifies the compression value for upcoming readings.
    /// </summary>
    [System.Serializable]
    public class CompressionQualityEffect : Effect
    {

        /// <summary>
        /// A value representing compress. The value can range(inclusive) from
        /// 1 to 100 with 1 being lowest quality and highest compression and 100 being the exact opposite.
        /// </summary>
        [JsonProperty]
        public byte Value { get; set; }




        /// <summary>
        /// Default ctor, required for serialization. 
        /// </summary>
        public CompressionQualityEffect()
        {
        }

        /// <summary>
        /// Ctor.
        /// </summary>
        /// <param name="value"></param>
        public CompressionQualityEffect(byte value)
        {
            // The byte type allows 0 and 101-255 even though the documented range is 1-100;
            // nothing here checks it.
            Value = value;
        }

        public override object Clone()
        {
            return new CompressionQualityEffect(Value);
        }
    }
}
