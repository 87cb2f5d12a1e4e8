/*
 * Image output format that extends ThumbnailFormat with DPI, an ICC profile and a compression
 * quality capped at 100. Copying goes through CopyFrom, which first copies the inherited fields
 * through the base CopyFrom. Clone, Equals and GetHashCode all include the three image fields
 * alongside the base results.
 */
using System;

namespace QuasaRo.Common.Data
{
    [Serializable]
    public class ImageFormat : ThumbnailFormat
    {
        private byte? _compressionQuality;

        public int? Dpi
        {
            get;
            set;
        }

        public string IccProfile { get; set; }

        public byte? CompressionQuality
        {
            get
            {
                return _compressionQuality;
            }
            set
            {
                // Values above 100 are clamped: setting 150 stores 100, while null stays null; the
                // byte type already rules out negative values.
                _compressionQuality = value;
                if (_compressionQuality.HasValue && _compressionQuality > 100)
                {
                    _compressionQuality = 100;
                }
            }
        }

        /// <summary>
        /// Empty only when the base is empty and every image setting is at its default: no width or
        /// height, aspect ratio kept, aspect ratio near 0 (compared within 0.000001 rather than by
        /// exact float equality), and no DPI, profile or quality.
        /// </summary>
        public override bool IsEmpty
            => base.IsEmpty
               && !Width.HasValue
               && !Height.HasValue
               && KeepAspectRatio
               && Math.Abs(AspectRatio) < 0.000001
               && !Dpi.HasValue
               && IccProfile == null
               && !CompressionQuality.HasValue;


        public ImageFormat()
        {
        }

        public ImageFormat(ImageFormat format)
        {
            CopyFrom(format);
        }

        /// <summary>
        /// Protected so derived formats can chain it; a null source throws ArgumentNullException
        /// before anything is copied.
        /// </summary>
        protected void CopyFrom(ImageFormat format)
        {
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }
            base.CopyFrom(format);
            this.Dpi = format.Dpi;
            this.IccProfile = format.IccProfile;
            this.CompressionQuality = format.CompressionQuality;
        }

        public override MediaFormatBase Clone()
        {
            return new ImageFormat(this);
        }

        public bool Equals(ImageFormat other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return base.Equals(other) && other._compressionQuality.Equals(_compressionQuality) && other.Dpi.Equals(Dpi) && Equals(other.IccProfile, IccProfile);
        }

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
            // An object that is not an ImageFormat becomes null through the as cast, so the call
            // returns false.
            return Equals(obj as ImageFormat);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                // unchecked lets the multiplications by 397 overflow and wrap instead of throwing
                // when checked arithmetic is on.
                hashCode = (hashCode*397) ^ (_compressionQuality.HasValue ? _compressionQuality.Value.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (Dpi.HasValue ? Dpi.Value : 0);
                hashCode = (hashCode * 397) ^ (IccProfile != null ? IccProfile.GetHashCode() : 0);
                
                return hashCode;
            }
        }
    }
}
