/*
 * An effect that carries a single ExportMetadataTypes value and defaults to EmbeddedXmp when built
 * with no argument. It has a typed equality check and a text form.
 */
using Newtonsoft.Json;

namespace QuasaRo.Common.Data.Effects
{
    /// <summary>
    /// Specifies exact metadata export type for new file to be cropped
    /// </summary>
    [System.Serializable]
    public class ExportMetadataEffect : Effect
    {
        /// <summary>
        /// Value of exported metadata
        /// </summary>
        [JsonProperty]
        public ExportMetadataTypes ExportMetadataType { get; set; }

        /// <summary>
        /// Default ctor, required for serialization. 
        /// </summary>
        public ExportMetadataEffect() : this(ExportMetadataTypes.EmbeddedXmp)
        {
        }

        public ExportMetadataEffect(ExportMetadataTypes type)
        {
            ExportMetadataType = type;
        }

        public override object Clone()
        {
            // The parameterless constructor first sets EmbeddedXmp, and the initializer then
            // overwrites it with this instance's type.
            return new ExportMetadataEffect { ExportMetadataType = ExportMetadataType };
        }


        #region Class specific code 
        /// <summary>
        /// Compares only the export type, so two instances holding the same value are equal.
        /// </summary>
        public bool Equals(ExportMetadataEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return other.ExportMetadataType == ExportMetadataType;
        }
        public override string ToString()
        {
            // Example output with the default type: ExportMetadataEffect{ExportType:EmbeddedXmp}.
            return $"{nameof(ExportMetadataEffect)}{{ExportType:{ExportMetadataType}}}";
        }
        #endregion
    }
}
