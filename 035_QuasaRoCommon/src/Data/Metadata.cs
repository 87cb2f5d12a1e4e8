using System;
using System.Globalization;
using System.Runtime.Serialization;

namespace QuasaRo.Common.Data
{
    /// <summary>
    /// One metadata value of a media item version. The subclass follows the definition's
    /// MetadataType and holds the typed value; Value reads and writes it as an object, converting
    /// strings and other convertible values to the subclass's type.
    /// </summary>
    [Serializable]
    [KnownType(typeof(MetadataString))]
    [KnownType(typeof(MetadataLongString))]
    [KnownType(typeof(MetadataInteger))]
    [KnownType(typeof(MetadataDecimal))]
    [KnownType(typeof(MetadataBoolean))]
    [KnownType(typeof(MetadataDateTime))]
    public abstract class Metadata
    {
        public int MetadataDefinitionId { get; set; }

        public int? LanguageId { get; set; }

        public string Name { get; set; }

        public string Description { get; set; }

        public string SymbolKey { get; set; }

        public MetadataDefinitionTypes DefinitionType { get; set; }

        public bool IsMultilingual { get; set; }

        public bool IsReadOnly { get; set; }

        /// <summary>
        /// The vault requires a value.
        /// </summary>
        public bool IsMandantory { get; set; }

        public bool IsTitle { get; set; }

        public bool IsAltText { get; set; }

        public bool IsDefinedInVault { get; set; }

        public abstract MetadataTypes MetadataType { get; }

        public abstract object Value { get; set; }

        public bool IsNull => Value == null;

        public bool HasSymbolKey()
        {
            return !string.IsNullOrWhiteSpace(SymbolKey);
        }

        protected Metadata()
        {
        }

        protected Metadata(MetadataDefinition definition)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            MetadataDefinitionId = definition.Id;
            Name = definition.Name;
            Description = definition.Description;
            SymbolKey = definition.SymbolKey;
            DefinitionType = definition.MetadataDefinitionType;
            IsMultilingual = definition.IsMultilingual;
            IsReadOnly = definition.IsReadOnly;
        }

        protected Metadata(Metadata metadata)
        {
            MetadataDefinitionId = metadata.MetadataDefinitionId;
            LanguageId = metadata.LanguageId;
            Name = metadata.Name;
            Description = metadata.Description;
            SymbolKey = metadata.SymbolKey;
            DefinitionType = metadata.DefinitionType;
            IsMultilingual = metadata.IsMultilingual;
            IsReadOnly = metadata.IsReadOnly;
            IsMandantory = metadata.IsMandantory;
            IsTitle = metadata.IsTitle;
            IsAltText = metadata.IsAltText;
            IsDefinedInVault = metadata.IsDefinedInVault;
        }

        public abstract Metadata Clone();

        /// <summary>
        /// Creates the subclass that holds values of the definition's MetadataType, with no value.
        /// </summary>
        public static Metadata CreateInstance(MetadataDefinition definition, int? languageId = null, bool isMandatory = false, bool isTitle = false, bool isAltText = false, bool isDefinedInVault = false)
        {
            if (definition == null)
            {
                throw new ArgumentNullException(nameof(definition));
            }
            Metadata metadata;
            switch (definition.MetadataType)
            {
                case MetadataTypes.String:
                    metadata = new MetadataString(definition);
                    break;
                case MetadataTypes.LongString:
                    metadata = new MetadataLongString(definition);
                    break;
                case MetadataTypes.Integer:
                    metadata = new MetadataInteger(definition);
                    break;
                case MetadataTypes.Decimal:
                    metadata = new MetadataDecimal(definition);
                    break;
                case MetadataTypes.Boolean:
                    metadata = new MetadataBoolean(definition);
                    break;
                case MetadataTypes.DateTime:
                    metadata = new MetadataDateTime(definition);
                    break;
                default:
                    throw new NotImplementedException("Concrete type of MetadataType " + definition.MetadataType + " is not implemented");
            }
            metadata.LanguageId = languageId;
            metadata.IsMandantory = isMandatory;
            metadata.IsTitle = isTitle;
            metadata.IsAltText = isAltText;
            metadata.IsDefinedInVault = isDefinedInVault;
            return metadata;
        }

        /// <summary>
        /// Null and empty or blank strings give null. Other strings are parsed with the invariant
        /// culture; other values go through Convert.ChangeType. A value that does not convert
        /// throws FormatException or InvalidCastException.
        /// </summary>
        protected static T? ConvertValue<T>(object value) where T : struct
        {
            if (value == null)
            {
                return null;
            }
            if (value is T typed)
            {
                return typed;
            }
            if (value is string s)
            {
                if (string.IsNullOrWhiteSpace(s))
                {
                    return null;
                }
                if (typeof(T) == typeof(DateTime))
                {
                    return (T)(object)DateTime.Parse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                }
            }
            return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
        }
    }

    [Serializable]
    public class MetadataString : Metadata
    {
        public string StringValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.String;

        public override object Value
        {
            get { return StringValue; }
            set { StringValue = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        public MetadataString()
        {
        }

        public MetadataString(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataString(MetadataString metadata)
            : base(metadata)
        {
            StringValue = metadata.StringValue;
        }

        public override Metadata Clone()
        {
            return new MetadataString(this);
        }
    }

    [Serializable]
    public class MetadataLongString : Metadata
    {
        public string LongStringValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.LongString;

        public override object Value
        {
            get { return LongStringValue; }
            set { LongStringValue = value == null ? null : Convert.ToString(value, CultureInfo.InvariantCulture); }
        }

        public MetadataLongString()
        {
        }

        public MetadataLongString(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataLongString(MetadataLongString metadata)
            : base(metadata)
        {
            LongStringValue = metadata.LongStringValue;
        }

        public override Metadata Clone()
        {
            return new MetadataLongString(this);
        }
    }

    [Serializable]
    public class MetadataInteger : Metadata
    {
        public int? IntegerValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.Integer;

        public override object Value
        {
            get { return IntegerValue; }
            set { IntegerValue = ConvertValue<int>(value); }
        }

        public MetadataInteger()
        {
        }

        public MetadataInteger(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataInteger(MetadataInteger metadata)
            : base(metadata)
        {
            IntegerValue = metadata.IntegerValue;
        }

        public override Metadata Clone()
        {
            return new MetadataInteger(this);
        }
    }

    [Serializable]
    public class MetadataDecimal : Metadata
    {
        public decimal? DecimalValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.Decimal;

        public override object Value
        {
            get { return DecimalValue; }
            set { DecimalValue = ConvertValue<decimal>(value); }
        }

        public MetadataDecimal()
        {
        }

        public MetadataDecimal(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataDecimal(MetadataDecimal metadata)
            : base(metadata)
        {
            DecimalValue = metadata.DecimalValue;
        }

        public override Metadata Clone()
        {
            return new MetadataDecimal(this);
        }
    }

    [Serializable]
    public class MetadataBoolean : Metadata
    {
        public bool? BooleanValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.Boolean;

        public override object Value
        {
            get { return BooleanValue; }
            set { BooleanValue = ConvertValue<bool>(value); }
        }

        public MetadataBoolean()
        {
        }

        public MetadataBoolean(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataBoolean(MetadataBoolean metadata)
            : base(metadata)
        {
            BooleanValue = metadata.BooleanValue;
        }

        public override Metadata Clone()
        {
            return new MetadataBoolean(this);
        }
    }

    [Serializable]
    public class MetadataDateTime : Metadata
    {
        public DateTime? DateTimeValue { get; set; }

        public override MetadataTypes MetadataType => MetadataTypes.DateTime;

        public override object Value
        {
            get { return DateTimeValue; }
            set { DateTimeValue = ConvertValue<DateTime>(value); }
        }

        public MetadataDateTime()
        {
        }

        public MetadataDateTime(MetadataDefinition definition)
            : base(definition)
        {
        }

        public MetadataDateTime(MetadataDateTime metadata)
            : base(metadata)
        {
            DateTimeValue = metadata.DateTimeValue;
        }

        public override Metadata Clone()
        {
            return new MetadataDateTime(this);
        }
    }
}
