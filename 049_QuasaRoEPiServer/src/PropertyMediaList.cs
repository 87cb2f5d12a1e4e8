/*
 * Stores an ordered list of media references as one long-string property, with an empty list
 * treated the same as null. Values can be set from a sequence of T, a string, or null, and parsing
 * goes through MediaReferenceList<T>'s string constructor. Cloning, copying and read-only state
 * are passed down to the inner list so that the property and its list stay consistent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using EPiServer.Core;
using EPiServer.Framework.DataAnnotations;
using EPiServer.PlugIn;
using EPiPropertySettings=EPiServer.Core.PropertySettings;

// ReSharper disable CheckNamespace
namespace QuasaRo.EPiServer
{
    public abstract class PropertyMediaList<T> : PropertyData where T : MediaReference, new()
    {
        /// <summary>
        /// Never null after construction or SetDefaultValue, but it may be empty.
        /// </summary>
        private MediaReferenceList<T> _mediaList;

        public override object Value
        {
            get
            {
                if (IsNull)
                    return null;
                return _mediaList;
            }
            set
            {
                // Branches on the incoming runtime type. Null clears the list, any IEnumerable<T>
                // is wrapped in a new list, a string is parsed, and any other type throws
                // ArgumentException.
                SetPropertyValue(value, delegate
                    {
                        if (value == null)
                            MediaReferenceList = null;
                        else if (value is IEnumerable<T>)
                            MediaReferenceList = new MediaReferenceList<T>((IEnumerable<T>)value);
                        else if (value is string)
                            ParseToSelf((string)value);
                        else
                            throw new ArgumentException(string.Format("Passed object must be of type {0} or a string that can be de-serialized to a {0} object.", typeof(T).FullName));
                    });
            }
        }

        public override PropertyDataType Type
        {
            get { return PropertyDataType.LongString; }
        }

        public override Type PropertyValueType
        {
            get { return typeof(List<T>); }
        }

        /// <summary>
        /// Reads as null for an empty list, the same as Value. Setting null calls Clear(), and
        /// setting a list marks the property modified.
        /// </summary>
        public MediaReferenceList<T> MediaReferenceList
        {
            get
            {
                if (IsNull)
                    return null;
                return _mediaList;
            }
            set
            {
                ThrowIfReadOnly();
                if (value == null)
                    Clear();
                else
                {
                    _mediaList = value;
                    Modified();
                }
            }
        }

        public override bool IsNull
        {
            // An empty list counts as null, so an emptied property saves as null.
            get { return _mediaList == null || _mediaList.Count == 0; }
        }

        public override bool IsModified
        {
            // The property also reports modified when the list itself has changed, even if the
            // base flag is clear.
            get { return base.IsModified || _mediaList == null || _mediaList.IsModified; }
            set
            {
                ThrowIfReadOnly();
                _mediaList.IsModified = value;
                base.IsModified = value;
            }
        }

        protected PropertyMediaList() : this(new MediaReferenceList<T>()) { }

        /// <summary>
        /// A null list is replaced by an empty one, so _mediaList starts out non-null.
        /// </summary>
        protected PropertyMediaList(MediaReferenceList<T> list)
        {
            if (list == null)
                list = new MediaReferenceList<T>();

            _mediaList = list;
        }

        protected override void SetDefaultValue()
        {
            ThrowIfReadOnly();
            _mediaList = new MediaReferenceList<T>();
        }

        /// <summary>
        /// Creates a fresh instance of the runtime subclass through its parameterless constructor
        /// and assigns the parsed list through the checked setter.
        /// </summary>
        public override PropertyData ParseToObject(string value)
        {
            var list = ParseMedia(value);

            var type = GetType();
            var mediaProperty = (PropertyMediaList<T>)Activator.CreateInstance(type);
            mediaProperty.MediaReferenceList = list;
            return mediaProperty;
        }

        public override void ParseToSelf(string value)
        {
            Value = ParseMedia(value);
        }

        private MediaReferenceList<T> ParseMedia(string value)
        {
            // Strings that qualify as null become an empty list rather than null, so IsNull still
            // holds and the field stays non-null.
            if (QualifyAsNullString(value))
                return new MediaReferenceList<T>();
            return new MediaReferenceList<T>(value);
        }

        public override IPropertyControl CreatePropertyControl()
        {
            return new PropertyMediaListControl<T>();
        }

        /// <summary>
        /// Returns null for an empty list. Otherwise it returns the list's own string form, which
        /// ParseMedia reads back.
        /// </summary>
        public override object SaveData(PropertyDataCollection properties)
        {
            if (IsNull)
                return null;
            return _mediaList.ToString();
        }

        public override PropertyData CreateWritableClone()
        {
            PropertyMediaList<T> clone = (PropertyMediaList<T>)base.CreateWritableClone();

            // Goes through the MediaReferenceList setter, so the clone gets its own writable list
            // and is marked modified.
            clone.MediaReferenceList = _mediaList.CreateWritableClone();
            return clone;
        }

        public override PropertyData Copy()
        {
            PropertyMediaList<T> dolly = (PropertyMediaList<T>)base.Copy();

            // Writes the field directly, so the copy gets its own list without passing the
            // read-only check or calling Modified().
            dolly._mediaList = (MediaReferenceList<T>)_mediaList.Clone();
            return dolly;
        }

        public override void MakeReadOnly()
        {
            base.MakeReadOnly();

            // Propagates read-only state so that the list cannot be changed after the property has
            // been frozen.
            if (_mediaList != null)
            {
                _mediaList.MakeReadOnly();
            }
        }
    }

    /// <summary>
    /// A concrete, registrable property for plain MediaReference items that uses
    /// PropertyMediaSettings and the "ivpropertymedialist" editor hint.
    /// </summary>
    [PropertyDefinitionTypePlugIn(DisplayName = "MediaList")]
    [EditorHint("ivpropertymedialist")]
    [EPiPropertySettings.PropertySettings(typeof(PropertyMediaSettings), true)]
    public class PropertyMediaList : PropertyMediaList<MediaReference>
    {
        public PropertyMediaList() { }
        public PropertyMediaList(MediaReferenceList<MediaReference> list) : base(list) { }
    }
}
