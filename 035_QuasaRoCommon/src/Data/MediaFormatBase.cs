/*
 * Root of the media format hierarchy, holding Id, name, output type and two optional flags.
 * KnownType lists the derived formats for data-contract serialization. Equals and GetHashCode use
 * the same five properties, so equal formats hash alike. Derived formats such as ImageFormat
 * extend CopyFrom, IsEmpty, Equals and GetHashCode with their own fields.
 */
using System;
using System.Runtime.Serialization;
using QuasaRo.Common.Extensions;
using Newtonsoft.Json;

namespace QuasaRo.Common.Data
{
    [Serializable]
    [KnownType(typeof(ImageFormat))]
    [KnownType(typeof(WebMediaFormat))]
    [KnownType(typeof(OriginalFormat))]
    [KnownType(typeof(ThumbnailFormat))]
    [KnownType(typeof(VideoFormat))]
    public class MediaFormatBase : IMediaFormat, IItem<int>, ICloneable
    {
        public int Id
        {
            get;
            set;
        }

        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The initializer reads the configured default each time an instance is constructed, so a
        /// configuration change affects only instances created afterwards.
        /// </summary>
        public MediaFormatOutputTypes MediaFormatOutputType
        {
            get;
            set;
        } = QuasaRoCommonConfigUtil.Options.DefaultMediaFormatOutputType;

        public bool? SystemFormat
        {
            get;
            set;
        }

        public bool? IsInUse
        {
            get;
            set;
        }

        /// <summary>
        /// Because the output type must be WebSafe, a freshly constructed format counts as empty
        /// only when the configured default is WebSafe.
        /// </summary>
        public virtual bool IsEmpty
            => Id == 0 && Name == null && !SystemFormat.HasValue
               && !IsInUse.HasValue
               && MediaFormatOutputType == MediaFormatOutputTypes.WebSafe;

        public MediaFormatBase()
        {
        }

        /// <summary>
        /// Unlike CopyFrom, a null argument throws NullReferenceException here.
        /// </summary>
        public MediaFormatBase(MediaFormatBase mediaFormatBase)
        {
            Id = mediaFormatBase.Id;
            Name = mediaFormatBase.Name;
            MediaFormatOutputType = mediaFormatBase.MediaFormatOutputType;
            SystemFormat = mediaFormatBase.SystemFormat;
            IsInUse = mediaFormatBase.IsInUse;
        }

        protected void CopyFrom(MediaFormatBase format)
        {
            // Guard clause
            if (format == null)
            {
                throw new ArgumentNullException(nameof(format));
            }
            Id = format.Id;
            Name = format.Name;
            IsInUse = format.IsInUse;
            MediaFormatOutputType = format.MediaFormatOutputType;
            SystemFormat = format.SystemFormat;
        }

        /// <summary>
        /// Throws NotImplementedException when called on a derived type that has no override, so a
        /// clone never quietly drops that type's fields.
        /// </summary>
        public virtual MediaFormatBase Clone()
        {
            // Guard clause
            if (GetType() != typeof(MediaFormatBase))
            {
                throw new NotImplementedException("Clone for type" + GetType().FullName + " is not supported");
            }
            return new MediaFormatBase(this);
        }

        /// <summary>
        /// The explicit ICloneable implementation forwards to the virtual Clone, so overrides are
        /// also used through the interface.
        /// </summary>
        object ICloneable.Clone()
        {
            return Clone();
        }

        public bool Equals(MediaFormatBase other)
        {
            // Guard clause
            if (other == null)
            {
                return false;
            }
            // Guard clause
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // Both objects must have the same runtime type; the static Equals on Name treats two
            // nulls as equal.
            return other.GetType() == GetType() && other.Id == Id && Equals(other.Name, Name) && Equals(other.MediaFormatOutputType, MediaFormatOutputType) && other.SystemFormat.Equals(SystemFormat) && other.IsInUse.Equals(IsInUse);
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
            // Only plain MediaFormatBase objects get past this check; ImageFormat overrides
            // Equals(object) to compare itself.
            if (obj.GetType() != typeof(MediaFormatBase))
            {
                return false;
            }
            return Equals((MediaFormatBase)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Example: Id 3 with a null Name gives (3 * 397) ^ 0 = 1191 before the output type
                // is mixed in.
                var hashCode = Id;
                hashCode = (hashCode * 397) ^ (Name != null ? Name.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ MediaFormatOutputType.GetHashCode();
                hashCode = (hashCode * 397) ^ (SystemFormat.HasValue ? SystemFormat.Value.GetHashCode() : 0);
                hashCode = (hashCode * 397) ^ (IsInUse.HasValue ? IsInUse.Value.GetHashCode() : 0);
                return hashCode;
            }
        }
    }
}
