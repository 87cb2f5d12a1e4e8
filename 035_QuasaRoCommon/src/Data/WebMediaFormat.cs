using System;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A format for showing media on the web, resized to Width and/or Height.
    /// </summary>
    [Serializable]
    public class WebMediaFormat : TransformableFormat, IResizeFormat
    {
        public int? Width { get; set; }

        public int? Height { get; set; }

        public bool KeepAspectRatio { get; set; } = true;

        /// <summary>
        /// 0 means no aspect ratio of the format's own.
        /// </summary>
        public double AspectRatio { get; set; }

        /// <summary>
        /// AspectRatio counts as unset if it is within 1e-6 of zero.
        /// </summary>
        public override bool IsEmpty
            => base.IsEmpty
               && !Width.HasValue
               && !Height.HasValue
               && KeepAspectRatio
               && Math.Abs(AspectRatio) < 0.000001;

        public WebMediaFormat()
        {
        }

        public WebMediaFormat(WebMediaFormat format)
        {
            CopyFrom(format);
        }

        protected void CopyFrom(WebMediaFormat format)
        {
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }
            base.CopyFrom(format);
            Width = format.Width;
            Height = format.Height;
            KeepAspectRatio = format.KeepAspectRatio;
            AspectRatio = format.AspectRatio;
        }

        public override MediaFormatBase Clone()
        {
            if (GetType() != typeof(WebMediaFormat))
            {
                throw new NotImplementedException("Clone for type" + GetType().FullName + " is not supported");
            }
            return new WebMediaFormat(this);
        }

        public bool Equals(WebMediaFormat other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return base.Equals(other) && other.Width == Width && other.Height == Height
                   && other.KeepAspectRatio == KeepAspectRatio && other.AspectRatio.Equals(AspectRatio);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as WebMediaFormat);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                hashCode = (hashCode * 397) ^ (Width ?? 0);
                hashCode = (hashCode * 397) ^ (Height ?? 0);
                hashCode = (hashCode * 397) ^ KeepAspectRatio.GetHashCode();
                hashCode = (hashCode * 397) ^ AspectRatio.GetHashCode();
                return hashCode;
            }
        }
    }
}
