using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A web media format rendered as an image, e.g. a preview of a video or document.
    /// </summary>
    [Serializable]
    public class ThumbnailFormat : WebMediaFormat
    {
        public ThumbnailFormat()
        {
        }

        public ThumbnailFormat(ThumbnailFormat format)
        {
            CopyFrom(format);
        }

        protected void CopyFrom(ThumbnailFormat format)
        {
            base.CopyFrom(format);
        }

        public override MediaFormatBase Clone()
        {
            if (GetType() != typeof(ThumbnailFormat))
            {
                throw new NotImplementedException("Clone for type" + GetType().FullName + " is not supported");
            }
            return new ThumbnailFormat(this);
        }

        public bool Equals(ThumbnailFormat other)
        {
            return base.Equals(other);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as ThumbnailFormat);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }
    }
}
