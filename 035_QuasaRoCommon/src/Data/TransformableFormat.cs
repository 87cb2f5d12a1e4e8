using System;
using System.Collections.Generic;
using System.Linq;
using QuasaRo.Common.Data.Effects;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// A format produced by applying effects (resize, crop, ...) to the original, in list order.
    /// </summary>
    [Serializable]
    public class TransformableFormat : MediaFormatBase
    {
        private List<Effect> _effects = new List<Effect>();

        /// <summary>
        /// Never null: setting null leaves an empty list.
        /// </summary>
        public List<Effect> Effects
        {
            get { return _effects; }
            set { _effects = value ?? new List<Effect>(); }
        }

        public override bool IsEmpty => base.IsEmpty && Effects.Count == 0;

        public TransformableFormat()
        {
        }

        public TransformableFormat(TransformableFormat format)
        {
            CopyFrom(format);
        }

        /// <summary>
        /// Each effect is cloned, so the copy's effects can be changed without touching the source.
        /// </summary>
        protected void CopyFrom(TransformableFormat format)
        {
            base.CopyFrom(format);
            Effects = format.Effects.Select(e => (Effect)e.Clone()).ToList();
        }

        public override MediaFormatBase Clone()
        {
            if (GetType() != typeof(TransformableFormat))
            {
                throw new NotImplementedException("Clone for type" + GetType().FullName + " is not supported");
            }
            return new TransformableFormat(this);
        }

        /// <summary>
        /// Effects are compared in order, each by its own Equals.
        /// </summary>
        public bool Equals(TransformableFormat other)
        {
            if (other == null)
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            return base.Equals(other) && other.Effects.SequenceEqual(Effects);
        }

        public override bool Equals(object obj)
        {
            return Equals(obj as TransformableFormat);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                var hashCode = base.GetHashCode();
                foreach (var effect in Effects)
                {
                    hashCode = (hashCode * 397) ^ (effect != null ? effect.GetHashCode() : 0);
                }
                return hashCode;
            }
        }
    }
}
