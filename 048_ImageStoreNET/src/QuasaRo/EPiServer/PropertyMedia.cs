/*
 * Stores one media reference as a CMS property, saved as a long string and rebuilt from that
 * string through MediaReferenceBase.Parse. The property counts as null whenever the held
 * reference's Id is below 1. In that case Value and MediaReference return default(T), even though
 * the field itself is not null. Writes go through Value, ParseToSelf or MediaReference, and each
 * of these checks read-only state first. MakeReadOnly and the IsModified setter pass their state
 * on to the held reference, so its flags stay in step with the property's. PropertyMedia closes
 * the generic type over MediaReference and registers it as a property type with
 * PropertyMediaSettings.
 */
using System;
using EPiServer.Core;
using QuasaRo.Common.Services;
using QuasaRo.Client;
using QuasaRo.Common.Data.Query;
using System.ServiceModel;
using EPiServer.PlugIn;
using QuasaRo.Common.Data;
using System.Xml.Serialization;
using QuasaRo.EPiServer.Common;

namespace QuasaRo.EPiServer
{
    /// <summary>
    /// A property for PropertyData to hold QuasaRo Media objects
    /// </summary>
    public abstract class PropertyMedia<T> : PropertyData where T : MediaReference, new()
    {
        /// <summary>
        /// The constructors and SetDefaultValue set this to a non-null reference. IsNull, SaveData,
        /// Copy and the IsModified setter use it without a null check.
        /// </summary>
        private T _mediaReference;
        


        protected PropertyMedia() : this(new T())
        {
        }

        protected PropertyMedia(T mediaReference)
        {
            // A null argument is replaced by a fresh T, so the field is not null after
            // construction.
            if (mediaReference == null)
                mediaReference = new T();
            _mediaReference = mediaReference;
        }

        protected override void SetDefaultValue()
        {
            this.ThrowIfReadOnly();
            this._mediaReference = new T();
        }

        public override object Value
        {
            get { return (IsNull) ? default(T) : _mediaReference; }
            set
            {
                base.SetPropertyValue(value, delegate
                {
                    // A T is stored as given. A string is parsed by ParseToSelf, which assigns the
                    // parsed T back to Value and so comes back into this setter through the first
                    // branch.
                    if (value is T)
                    {
                        ThrowIfReadOnly();
                        this._mediaReference = (T)value;
                        IsModified = true;
                    }
                    else if (value is string)
                    {
                        ParseToSelf((string)value);
                    }
                    else 
                    {
                        throw new ArgumentException(string.Format("Passed object must be of type {0} or a string that can be de-serialized to a {0} object.", typeof(T).FullName));
                    }
                });
            }
        }

        public override PropertyData ParseToObject(string value)
        {
            T mediaData = ParseMedia(value);
            Type type = GetType();
            // Activator.CreateInstance needs a public parameterless constructor on the runtime
            // type, such as PropertyMedia has. The new instance then gets the parsed reference
            // through the MediaReference setter.
            var result = (PropertyMedia<T>)Activator.CreateInstance(type);
            result.MediaReference = mediaData;
            return result;
        }

        public override void ParseToSelf(string value)
        {
            this.Value = this.ParseMedia(value);
        }

        private T ParseMedia(string value)
        {
            // A string that qualifies as null gives a fresh T rather than null, so the property
            // then reads as null through IsNull instead of holding a null field.
            if (!QualifyAsNullString(value))
                return MediaReferenceBase.Parse<T>(value);
            return new T();
        }

        public T MediaReference
        {
            get { return IsNull ? default(T) : _mediaReference; }
            set
            {
                ThrowIfReadOnly();
                // Assigning null clears the property instead of storing null.
                if (value == null)
                    Clear();
                else
                {
                    _mediaReference = value;
                    Modified();
                }
            }
        }

        public override PropertyDataType Type
        {
            get { return PropertyDataType.LongString; }
        }

        public override bool IsNull
        {
            // Example: a reference with Id 0 makes the property null, while one with Id 1 does
            // not.
            get { return _mediaReference.Id < 1; }
        }

        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyMediaControl<T>();
        }

        public override Type PropertyValueType
        {
            get { return typeof(T); }
        }

        public override object SaveData(PropertyDataCollection properties)
        {
            // Saves the reference's string form even when IsNull is true.
            return _mediaReference.ToString();
        }

        public override PropertyData CreateWritableClone()
        {
            var result = (PropertyMedia<T>)base.CreateWritableClone();
            // Going through the MediaReference setter runs Modified() on the clone, so the clone
            // reports itself as modified.
            result.MediaReference = (T)_mediaReference.CreateWritableClone();
            return result;
        }

        public override PropertyData Copy()
        {
            PropertyMedia<T> myCopy = (PropertyMedia<T>)base.Copy();
            // Copy uses the reference's Clone, whereas CreateWritableClone uses its
            // CreateWritableClone.
            myCopy._mediaReference = (T)_mediaReference.Clone();
            return myCopy;
        }

        public override void MakeReadOnly()
        {
            base.MakeReadOnly();
            if (_mediaReference != null)
                _mediaReference.MakeReadOnly();
        }

        public override bool IsModified
        {
            get
            {
                // A missing reference counts as modified.
                return (base.IsModified || _mediaReference == null || _mediaReference.IsModified);
            }
            set
            {
                ThrowIfReadOnly();
                _mediaReference.IsModified = value;
                base.IsModified = value;
            }
        }

        
    }

    

    [PropertyDefinitionTypePlugIn(DisplayName="Media")]
    [global::EPiServer.Core.PropertySettings.PropertySettingsAttribute(typeof(PropertyMediaSettings), true)]
    public class PropertyMedia : PropertyMedia<MediaReference>
    {
        public PropertyMedia() : base()
        {
        }

        public PropertyMedia(MediaReference mediaReference)
            : base(mediaReference)
        {
        }
    }
}
