// Stand-in for EPiServer CMS (EPiServer.Core): the content model and property types the QuasaRo add-on uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EPiServer.Core.PropertySettings;

namespace EPiServer.Core
{
    public enum PropertyDataType
    {
        Boolean = 0,
        Number = 1,
        FloatNumber = 2,
        PageType = 3,
        PageReference = 4,
        Date = 5,
        String = 6,
        LongString = 7,
        Category = 8,
        LinkCollection = 9
    }

    public enum TableRowLayout
    {
        Default,
        Wide
    }

    public enum RenderType
    {
        Unknown,
        Default,
        Edit,
        OnPageEdit
    }

    /// <summary>Something that can be made read-only and cloned writable.</summary>
    public interface IReadOnly
    {
        bool IsReadOnly { get; }
        void MakeReadOnly();
    }

    public interface IReadOnly<T> : IReadOnly
    {
        T CreateWritableClone();
    }

    public interface IContentData
    {
        PropertyDataCollection Property { get; }
    }

    public interface IContent : IContentData
    {
        ContentReference ContentLink { get; set; }
        string Name { get; set; }
    }

    public class ContentReference
    {
        public ContentReference(int id)
        {
            ID = id;
        }

        public ContentReference(string complexReference)
        {
            int id;
            var idPart = (complexReference ?? "").Split('_')[0];
            if (!int.TryParse(idPart, out id))
                throw new FormatException("Not a content reference: " + complexReference);
            ID = id;
        }

        public int ID { get; set; }

        public override bool Equals(object obj)
        {
            var other = obj as ContentReference;
            return other != null && other.ID == ID;
        }

        public override int GetHashCode()
        {
            return ID;
        }

        public override string ToString()
        {
            return ID.ToString();
        }
    }

    public class PageData : IContent
    {
        private readonly PropertyDataCollection _property = new PropertyDataCollection();

        public ContentReference ContentLink { get; set; }
        public string Name { get; set; }
        public string LanguageID { get; set; }
        public PropertyDataCollection Property { get { return _property; } }
    }

    public class PropertyDataCollection : IEnumerable<PropertyData>
    {
        private readonly List<PropertyData> _items = new List<PropertyData>();

        public PropertyData this[string name]
        {
            get { return _items.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase)); }
        }

        public int Count { get { return _items.Count; } }

        public void Add(string name, PropertyData value)
        {
            value.Name = name;
            _items.Add(value);
        }

        public IEnumerator<PropertyData> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public interface IPropertyControl
    {
        PropertyData PropertyData { get; set; }
        RenderType RenderType { get; set; }
    }

    /// <summary>Base of every property value: read-only state, modification tracking, null handling and settings.</summary>
    public abstract class PropertyData : IReadOnly<PropertyData>, ICloneable
    {
        private bool _isModified;
        private bool _isNull = true;

        protected PropertyData()
        {
        }

        public string Name { get; set; }

        public bool IsReadOnly { get; private set; }

        /// <summary>Settings of this property's definition; set by the host when the property is loaded.</summary>
        public PropertySettingsContainer SettingsContainer { get; set; }

        public abstract object Value { get; set; }

        public abstract PropertyDataType Type { get; }

        public abstract Type PropertyValueType { get; }

        public virtual bool IsNull
        {
            get { return _isNull; }
        }

        public virtual bool IsModified
        {
            get { return _isModified; }
            set
            {
                ThrowIfReadOnly();
                _isModified = value;
            }
        }

        public abstract PropertyData ParseToObject(string value);

        public abstract void ParseToSelf(string value);

        protected abstract void SetDefaultValue();

        public virtual IPropertyControl CreatePropertyControl()
        {
            return null;
        }

        public virtual object SaveData(PropertyDataCollection properties)
        {
            return Value;
        }

        public virtual void Clear()
        {
            ThrowIfReadOnly();
            SetDefaultValue();
            _isNull = true;
            Modified();
        }

        protected virtual void Modified()
        {
            _isNull = false;
            _isModified = true;
        }

        protected void ThrowIfReadOnly()
        {
            if (IsReadOnly)
                throw new NotSupportedException("The property " + Name + " is read-only.");
        }

        /// <summary>Null and empty values clear the property; other values are set by the given action.</summary>
        protected virtual void SetPropertyValue(object value, Action setValueAction)
        {
            if (value == null || (value is string && QualifyAsNullString((string)value)))
            {
                Clear();
                return;
            }
            setValueAction();
            Modified();
        }

        protected virtual bool QualifyAsNullString(string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public virtual void MakeReadOnly()
        {
            IsReadOnly = true;
        }

        public virtual PropertyData CreateWritableClone()
        {
            var clone = (PropertyData)MemberwiseClone();
            clone.IsReadOnly = false;
            return clone;
        }

        public virtual PropertyData Copy()
        {
            return (PropertyData)MemberwiseClone();
        }

        object ICloneable.Clone()
        {
            return Copy();
        }

        /// <summary>The settings of the given type for this property: its definition's own, else the global default.</summary>
        public virtual IPropertySettings GetSetting(Type settingsType)
        {
            PropertySettingsWrapper wrapper;
            if (SettingsContainer != null && SettingsContainer.Settings.TryGetValue(settingsType.FullName, out wrapper))
                return wrapper.PropertySettings;
            return new PropertySettingsRepository().GetDefault(settingsType).PropertySettings;
        }
    }

    /// <summary>Translates language keys; without language files it answers the key's last segment.</summary>
    public class LanguageManager
    {
        private static readonly LanguageManager _instance = new LanguageManager();

        public static LanguageManager Instance { get { return _instance; } }

        public string Translate(string key)
        {
            return EPiServer.Framework.Localization.LocalizationService.Current.GetString(key);
        }
    }
}
