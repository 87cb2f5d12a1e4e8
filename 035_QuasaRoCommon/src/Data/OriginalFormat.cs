using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// The uploaded file itself, untransformed.
    /// </summary>
    [Serializable]
    public class OriginalFormat : MediaFormatBase
    {
        public OriginalFormat()
        {
        }

        public OriginalFormat(OriginalFormat format)
        {
            CopyFrom(format);
        }

        public override MediaFormatBase Clone()
        {
            return new OriginalFormat(this);
        }

        public bool Equals(OriginalFormat other)
        {
            return base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as OriginalFormat);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
