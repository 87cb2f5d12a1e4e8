/*
 * An effect that carries only a target content type string. It has value equality, a matching hash
 * and a text form built from that string.
 */
using Newtonsoft.Json;

namespace QuasaRo.Common.Data.Effects
{
    /// <summary>
    /// Specifies the output content type of the new file
    /// </summary>
    [System.Serializable]
    public class ChangeOutputFormatEffect : Effect
    {
        /// <summary>
        /// Content type of the output
        /// </summary>
        [JsonProperty]
        public string ContentType { get; set; }

        /// <summary>
        /// Default ctor, required for serialization. 
        /// </summary>
        public ChangeOutputFormatEffect() {}

        public ChangeOutputFormatEffect(string contentType)
        {
            ContentType = contentType;
        }

        public override object Clone()
        {
            // Copies the string reference; strings are immutable, so the copy is independent.
            return new ChangeOutputFormatEffect
            {
                ContentType = ContentType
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

            // Because of the exact type check, an instance of a subclass never equals this type.
            if (obj.GetType() != typeof (ChangeOutputFormatEffect))
            {
                return false;
            }

            return Equals((ChangeOutputFormatEffect) obj);
        }

        public override int GetHashCode()
        {
            // A null ContentType hashes to 0, which matches the case where Equals treats two nulls
            // as equal.
            return ContentType != null ? ContentType.GetHashCode() : 0;
        }

        public bool Equals(ChangeOutputFormatEffect other)
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // String == compares ordinally and case-sensitively, so "image/PNG" and "image/png"
            // are different.
            return other.ContentType == ContentType;
        }

        #endregion

        #region Class specific code 
        public override string ToString()
        {
            // Null prints as <null>, for example ChangeOutputFormatEffect{ContentType:<null>}.
            return "ChangeOutputFormatEffect{ContentType:" + (ContentType ?? "<null>") + "}";
        }
        #endregion
    }
}
