/*
 * Provides the base for a media reference: an id plus an ordered list of effects, with modified
 * and read-only tracking. Changes through Id or IsModified are refused once MakeReadOnly has been
 * called; CreateWritableClone gives an editable copy. IsModified combines the object's own flag
 * with the effects list's flag. Parse clears both flags, so a freshly loaded value reads as
 * unmodified. JSON conversion uses shared settings whose resolver drops the tracking flags and
 * whose binder limits $type names to media-related types.
 */
using System;
using System.Linq;
using QuasaRo.Common.Data.Effects;
using QuasaRo.Common.Lib.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace QuasaRo.EPiServer.Common
{
    [Serializable]
    public class MediaReferenceBase : ICloneable, IReadOnlyItem<MediaReferenceBase>
    {
        private  int _id;

        [JsonProperty("Id")]
        [System.ComponentModel.DefaultValue(0)]
        public int Id
        {
            get { return _id; }
            // Goes through the IsModified setter, so on a read-only instance this throws before
            // _id changes.
            set
            {
                IsModified = true;
                _id = value; 
            }
        }

        private ModifiedList<Effect> _effects;

        [JsonProperty("Effects")]
        public ModifiedList<Effect> Effects
        {
            // Created on first read, so a reference that never touches Effects keeps _effects
            // null; Equals and Clone treat that the same as an empty list.
            get { return _effects ?? (_effects = new ModifiedList<Effect>()); }
        }

        [JsonProperty("IsReadOnly")]
        public bool IsReadOnly
        {
            get { return _isReadOnly; }
        }

        [JsonProperty("IsModified")]
        public bool IsModified
        {
            get
            {
                // Reads as modified if either the own flag or the effects list reports a change.
                return _isModified ||
                       (_effects != null && _effects.IsModified);
            }
            set
            {
                // Setting true leaves the effects flag alone; setting false also clears it, which
                // is how a caller marks the whole reference as saved.
                ThrowIfReadyOnly();
                _isModified = value;
                if (_effects != null && value == false)
                {
                    _effects.IsModified = false;
                }
            }
        }
        
        /// <summary>
        /// Set only by MakeReadOnly and by copying; the only way back to writable is
        /// CreateWritableClone, which returns a new object.
        /// </summary>
        private bool _isReadOnly;
        private bool _isModified;

        #region Constructors
        public MediaReferenceBase()
        { }

        /// <summary>
        /// Copy constructor: copies the id and both flags directly, without the read-only check,
        /// and clones each effect so the copy's list is independent.
        /// </summary>
        public MediaReferenceBase(MediaReferenceBase mediaReferenceBase)
        {
            _id = mediaReferenceBase._id;
            _isModified = mediaReferenceBase._isModified;
            _isReadOnly = mediaReferenceBase._isReadOnly;
            
            if (mediaReferenceBase._effects != null)
            {
                foreach (var effect in mediaReferenceBase._effects)
                {
                    Effects.Add((Effect)effect.Clone());
                }
            }
        }
        #endregion
        #region Methods
        /// <summary>
        /// Guard called before every change that can be refused.
        /// </summary>
        protected void ThrowIfReadyOnly()
        {
            if (IsReadOnly)
            {
                throw new NotSupportedException(string.Format("The {0} is read-only.", GetType().FullName));
            }
        }
        #endregion

        #region Implementation of ICloneable
        public virtual MediaReferenceBase Clone()
        {
            // Creates the runtime type through its public parameterless constructor, which every
            // subclass therefore needs. Only the base fields are copied, so a subclass with its
            // own state has to override this.
            var cloned = (MediaReferenceBase)Activator.CreateInstance(GetType());
            cloned._id = _id;
            cloned._isModified = _isModified;
            cloned._isReadOnly = _isReadOnly;
            if (_effects != null)
            {
                foreach (var effect in _effects)
                {
                    cloned.Effects.Add((Effect)effect.Clone());
                }
            }
            return cloned;
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
        #endregion

        /// <summary>
        /// Compares the ids and then the effects in order, one by one; a null list and an empty one
        /// count as equal. For example, effects [A, B] and [B, A] are not equal.
        /// </summary>
        protected bool Equals(MediaReferenceBase other)
        {
            if (other == null)
            {
                return false;
            }
            if (!Equals(_id, other._id))
            {
                return false;
            }
            if (((_effects == null || _effects.Count == 0) && (other._effects == null || other._effects.Count == 0)))
            {
                return true;
            }
            if (_effects == null || other._effects == null)
            {
                return false;
            }
            if (_effects.Count != other._effects.Count)
            {
                return false;
            }
            for (int i = 0; i < _effects.Count; i++)
            {
                var effect1 = _effects[i];
                var effect2 = other._effects[i];
                if (!Equals(effect1, effect2))
                {
                    return false;
                }
            }
            return true;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            if (ReferenceEquals(this, obj)) return true;
            // Requires the exact same runtime type, so a subclass instance never equals a base
            // instance with the same id and effects.
            if (obj.GetType() != GetType()) return false;
            return Equals((MediaReferenceBase)obj);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // The hash uses only the id, since Equals compares effects by content and treats
                // a null list and an empty one as equal.
                return _id;
            }
        }


        #region Implementation of IReadOnlyItem<out MediaReferenceBase>

        /// <summary>
        /// Clones and then clears only the read-only flag, so the copy keeps the original's
        /// modified state.
        /// </summary>
        MediaReferenceBase IReadOnlyItem<MediaReferenceBase>.CreateWritableClone()
        {
            var cloned = Clone();
            cloned._isReadOnly = false;
            return cloned;
        }
        #endregion

        public void MakeReadOnly()
        {
            _isReadOnly = true;
        }

        public override string ToString()
        {
            return JsonConvert.SerializeObject(this, MediaSerializerSettings);
        }

        /// <summary>
        /// Shared with MediaCacheItem's binder and MediaReferenceListBase. Defaults are omitted, so
        /// an Id of 0 writes no Id key.
        /// </summary>
        public static readonly JsonSerializerSettings MediaSerializerSettings = new JsonSerializerSettings
        {
            NullValueHandling = NullValueHandling.Ignore,
            DefaultValueHandling = DefaultValueHandling.Ignore,
            TypeNameHandling = TypeNameHandling.Auto,
            TypeNameAssemblyFormat = System.Runtime.Serialization.Formatters.FormatterAssemblyStyle.Simple,
            ContractResolver = new MediaReferenceBaseContractResolver(),
            Binder = new MediaTypeBinder()
        };

        private class MediaTypeBinder : DefaultSerializationBinder
        {
            private static readonly Type[] AllowedBaseTypes = { typeof(Effect), typeof(QuasaRo.Common.Data.Media), typeof(MediaReferenceBase), typeof(MediaCacheItem) };

            public override Type BindToType(string assemblyName, string typeName)
            {
                var type = base.BindToType(assemblyName, typeName);
                // Type names from $type are bound only if the type derives from, or is, one of the
                // allowed bases; anything else throws JsonSerializationException.
                if (type == null || !AllowedBaseTypes.Any(t => t.IsAssignableFrom(type)))
                {
                    throw new JsonSerializationException(string.Format("Type '{0}' is not permitted in media data.", typeName));
                }
                return type;
            }
        }
        private class MediaReferenceBaseContractResolver : DefaultContractResolver
        {
            private static readonly string[] MediaFormatBasePropertiesToIgnore = new[] { "IsReadOnly", "IsModified" };
            protected override JsonProperty CreateProperty(System.Reflection.MemberInfo member, MemberSerialization memberSerialization)
            {
                if (member.DeclaringType == typeof(MediaReferenceBase))
                {
                    if (MediaFormatBasePropertiesToIgnore.Any(x => string.Equals(x, member.Name)))
                        return null;
                }

                // Drops the effects list's own IsModified property, so only its elements are
                // written.
                if (member.DeclaringType == typeof(ModifiedList<Effect>))
                {
                    if (member.Name == "IsModified")
                        return null;
                }
                
                
                return base.CreateProperty(member, memberSerialization);
            }
        }

        public static T Parse<T>(string value) where T : MediaReferenceBase, new()
        {
            T retval;
            try
            {
                // Null or empty text gives a fresh default instance rather than an error.
                retval = string.IsNullOrEmpty(value) ? new T() : Newtonsoft.Json.JsonConvert.DeserializeObject<T>(value, MediaSerializerSettings);
            }
            catch (Exception e)
            {
                // Fallback for a bare number: if deserializing throws and the text is an integer
                // such as "42", the result is a new T with Id 42. That Id assignment sets the
                // modified flag, which is cleared below.
                int intValue;
                if (int.TryParse(value, out intValue))
                {
                    retval = new T(){Id = intValue};
                }
                else
                {
                    throw new ApplicationException("Unable to parse the value " + value, e);
                }
            }

            // Clears the own flag and the effects list's flag.
            retval._isModified = false;
            if (retval._effects != null)
            {
                retval._effects.IsModified = false;
            }
            return retval;
        }

        public static T Parse<T>(Newtonsoft.Json.Linq.JToken jObject) where T : MediaReferenceBase, new()
        {
            T retval = null;
            // Only type naming and the binder are taken from the shared settings; the contract
            // resolver and the null and default handling do not apply here.
            var serializer = new Newtonsoft.Json.JsonSerializer(){TypeNameHandling = Newtonsoft.Json.TypeNameHandling.Auto, Binder = MediaSerializerSettings.Binder};
            retval = jObject == null ? new T() : jObject.ToObject<T>(serializer);
            // A JSON null token deserializes to null and is replaced by a default instance.
            retval = retval??new T();
            retval._isModified = false;
            if (retval._effects != null)
            {
                retval._effects.IsModified = false;
            }
            return retval;
        }
    }
}
