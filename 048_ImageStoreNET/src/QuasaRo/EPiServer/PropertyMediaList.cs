/*
 * Stores a list of media references as a CMS property, saved as a long string and read back
 * through the MediaReferenceList<T> string constructor. An empty list counts as null, and then
 * Value, MediaReferenceList and SaveData all return null. Values arrive through the Value setter
 * or through the MediaReferenceList setter. The Value setter wraps any IEnumerable<T> in a new
 * list, or parses a string through ParseToSelf. The MediaReferenceList setter keeps the list it is
 * given. IsModified combines the property's own flag with the list's flag. PropertyMediaList
 * closes the type over MediaReference and registers it for page definitions with
 * PropertyMediaSettings.
 */
using System;
using System.Collections.Generic;
using EPiServer.Core;
using EPiServer.PlugIn;

namespace QuasaRo.EPiServer
{
    public abstract class PropertyMediaList<T> : PropertyData where T : MediaReference, new()
    {
        /// <summary>
        /// The constructors and SetDefaultValue set this to a non-null list. CreateWritableClone,
        /// Copy and the IsModified setter use it without a null check.
        /// </summary>
        private MediaReferenceList<T> _mediaList;

        protected PropertyMediaList()
            : this(new MediaReferenceList<T>())
        {
        }

        protected PropertyMediaList(MediaReferenceList<T> list)
        {
            // A null argument becomes an empty list, which IsNull reports as null.
            if (list == null)
                list = new MediaReferenceList<T>();
            _mediaList = list;
        }

        protected override void SetDefaultValue()
        {
            this.ThrowIfReadOnly();
            this._mediaList = new MediaReferenceList<T>();
        }

        public override object Value
        {
            get { return (IsNull) ? null : _mediaList; }
            set
            {
                base.SetPropertyValue(value, delegate
                                                 {
                                                     // Any IEnumerable<T>, including a
                                                     // MediaReferenceList<T>, goes into a new
                                                     // MediaReferenceList<T> rather than being stored
                                                     // directly. A string is parsed and comes back into
                                                     // this setter as a list.
                                                     if (value is IEnumerable<T>)
                                                     {
                                                         ThrowIfReadOnly();
                                                         this._mediaList = new MediaReferenceList<T>((IEnumerable<T>)value);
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
            MediaReferenceList<T> list = ParseMedia(value);
            Type type = GetType();
            // The runtime type needs a public parameterless constructor for
            // Activator.CreateInstance, as PropertyMediaList has. The parsed list is then assigned
            // through the MediaReferenceList setter.
            var result = (PropertyMediaList<T>)Activator.CreateInstance(type);
            result.MediaReferenceList = list;
            return result;
        }

        public override void ParseToSelf(string value)
        {
            this.Value = this.ParseMedia(value);
        }

        private MediaReferenceList<T> ParseMedia(string value)
        {
            // A string that qualifies as null yields an empty list rather than null, so the
            // property reads as null through IsNull.
            if (!QualifyAsNullString(value))            
                return new MediaReferenceList<T>(value);
            return new MediaReferenceList<T>();
        }

        public MediaReferenceList<T> MediaReferenceList
        {
            get { return IsNull ? null : _mediaList; }
            set
            {
                ThrowIfReadOnly();
                if (value == null)
                    Clear();
                else
                {
                    // Unlike the Value setter, this keeps the given list object itself.
                    _mediaList = value;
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
            // Example: a list with zero references is null, while a list with one reference is
            // not.
            get { return (_mediaList == null || _mediaList.Count == 0); }
        }

        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyMediaListControl<T>();
        }

        public override Type PropertyValueType
        {
            get { return typeof(List<T>); }
        }

        public override object SaveData(PropertyDataCollection properties)
        {
            // An empty list saves as null rather than as an empty string.
            return this.IsNull ? null : this._mediaList.ToString();
        }

        public override PropertyData CreateWritableClone()
        {
            var result = (PropertyMediaList<T>)base.CreateWritableClone();
            // Assigning through the setter runs Modified() on the clone, so it reports itself as
            // modified.
            result.MediaReferenceList = _mediaList.CreateWritableClone();
            return result;
        }

        public override PropertyData Copy()
        {
            PropertyMediaList<T> myCopy = (PropertyMediaList<T>)base.Copy();
            // Copy clones the list with Clone, whereas CreateWritableClone uses the list's
            // CreateWritableClone.
            myCopy._mediaList = (MediaReferenceList<T>) _mediaList.Clone();
            return myCopy;
        }

        public override bool IsModified
        {
            // A missing list counts as modified.
            get { return base.IsModified || _mediaList == null || _mediaList.IsModified; }
            set
            {
                ThrowIfReadOnly();
                _mediaList.IsModified = value;
                base.IsModified = value;

            }
        }
    }

    [PageDefinitionTypePlugIn(DisplayName="MediaList")]
    [global::EPiServer.Core.PropertySettings.PropertySettingsAttribute(typeof(PropertyMediaSettings), true)]
    public class PropertyMediaList : PropertyMediaList<MediaReference>
    {
        public PropertyMediaList() : base()
        {
            
        }

        public PropertyMediaList(MediaReferenceList<MediaReference> list) : base(list)
        {
            
        }
    }
}
