/*
 * Typed metadata values stored against a version and a metadata definition: an abstract base here
 * plus Boolean, DateTime and Decimal subclasses. Each subclass keeps one typed value, and its
 * setter refreshes StringValue, a text copy capped at 250 characters. The untyped Value property
 * converts any input with Convert, and maps null to false or to null. CreateMetadataInstance picks
 * the subclass that matches a data-layer Metadata object, then copies its definition id, language
 * id and value across.
 */
using System;
using QuasaRo.Common.Data;
using QuasaRo.Core.Common.Exceptions;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public abstract class DbMetadata
    {
        public int MetadataId { get; set; }
        public int VersionId { get; set; }
        public int MetadataDefinitionId { get; set; }
        public int? LanguageId { get; set; }
        /// <summary>
        /// Each subclass maps this to its typed property; a read returns that typed value boxed.
        /// </summary>
        public abstract object Value { get; set; }
        /// <summary>
        /// Refreshed by UpdateStringValue each time a subclass sets its typed value, so it never
        /// lags behind the value.
        /// </summary>
        public string StringValue { get; set; }

        public DbLanguage Language { get; set; }
        public DbMetadataDefinition MetadataDefinition { get; set; }

        protected DbMetadata() { }

        /// <summary>
        /// Attaches the definition and language objects. LanguageId is not set here and stays null
        /// unless assigned separately.
        /// </summary>
        protected DbMetadata(DbMetadataDefinition md, DbLanguage language)
        {
            MetadataDefinition = md ?? throw new ArgumentNullException("md");
            MetadataDefinitionId = md.MetadataDefinitionId;
            Language = language;
        }

        public override string ToString()
        {
            // An unset DateTime or Decimal value gives an empty string.
            if (Value != null)
                return Value.ToString();

            return string.Empty;
        }

        /// <summary>
        /// Example: a 300-character text is cut to its first 250 characters. A null Value stores
        /// null, not an empty string.
        /// </summary>
        protected void UpdateStringValue()
        {
            string stringValue = null;
            if (Value != null)
            {
                stringValue = ToString();
                if (stringValue.Length > 250)
                {
                    stringValue = stringValue.Substring(0, 250);
                }
            }
            StringValue = stringValue;
        }

        public static DbMetadata CreateMetadataInstance(Metadata metadata)
        {
            if (metadata == null)
                throw new ArgumentNullException("metadata");

            DbMetadata dbMetadata;
            // Only these six Metadata classes are mapped; any other type throws
            // NotImplementedException.
            if (metadata is MetadataString)
                dbMetadata = new DbMetadataString();
            else if (metadata is MetadataLongString)
                dbMetadata = new DbMetadataLongString();
            else if (metadata is MetadataDecimal)
                dbMetadata = new DbMetadataDecimal();
            else if (metadata is MetadataDateTime)
                dbMetadata = new DbMetadataDateTime();
            else if (metadata is MetadataBoolean)
                dbMetadata = new DbMetadataBoolean();
            else if (metadata is MetadataInteger)
                dbMetadata = new DbMetadataInteger();
            else
                throw new NotImplementedException("Cannot create DbMetadata from  Metadata of type " + metadata.GetType().FullName);

            // Only ids are copied, and no definition or language object is attached. Value is
            // assigned last, through the typed setter, which converts it and fills StringValue.
            dbMetadata.MetadataDefinitionId = metadata.MetadataDefinitionId;
            dbMetadata.LanguageId = metadata.LanguageId;
            dbMetadata.Value = metadata.Value;
            return dbMetadata;
        }
    }

    [Serializable]
    public class DbMetadataBoolean : DbMetadata
    {
        private bool _booleanValue;

        public bool BooleanValue
        {
            get { return _booleanValue; }
            set
            {
                _booleanValue = value;
                // Every typed assignment refreshes StringValue, including the ones made from the
                // constructor and from Value.
                UpdateStringValue();
            }
        }

        public override object Value
        {
            get { return BooleanValue; }
            set
            {
                // Null becomes false here, whereas the DateTime and Decimal variants keep null.
                if (value == null)
                {
                    BooleanValue = false;
                    return;
                }
                try
                {
                    // Convert.ToBoolean accepts "true" or "false" in any case and treats any
                    // nonzero number as true. A string such as "yes" raises FormatException, which
                    // this catch does not handle.
                    BooleanValue = Convert.ToBoolean(value);
                }
                catch (InvalidCastException)
                {
                    // Rethrown with the value and its runtime type named in the message.
                    throw new InvalidCastException(string.Format("Failed to cast value '{0}' of type '{1}' to Boolean", value, value.GetType().FullName));
                }
            }
        }

        public DbMetadataBoolean()
        { }

        public DbMetadataBoolean(DbMetadataDefinition definition, bool value)
            : this(definition, value, null)
        { }

        public DbMetadataBoolean(DbMetadataDefinition definition, bool value, DbLanguage language)
            : base(definition, language)
        {
            BooleanValue = value;
        }
    }

    [Serializable]
    public class DbMetadataDateTime : DbMetadata
    {
        private DateTime? _dateTimeValue;

        public DateTime? DateTimeValue
        {
            get { return _dateTimeValue; }
            set
            {
                _dateTimeValue = value;
                UpdateStringValue();
            }
        }

        public override object Value
        {
            get { return DateTimeValue; }
            set
            {
                if (value == null)
                {
                    // Clearing the value also sets StringValue to null through the property
                    // setter.
                    DateTimeValue = null;
                    return;
                }
                try
                {
                    // A string is parsed using the current culture, so the same text can give
                    // different dates under different culture settings.
                    DateTimeValue = Convert.ToDateTime(value);
                }
                catch (InvalidCastException)
                {
                    throw new InvalidCastException(string.Format("Failed to cast value '{0}' of type '{1}' to DateTime", value, value.GetType().FullName));
                }
            }
        }

        public DbMetadataDateTime()
        { }

        public DbMetadataDateTime(DbMetadataDefinition definition, DateTime value)
            : this(definition, value, null)
        { }

        public DbMetadataDateTime(DbMetadataDefinition definition, DateTime value, DbLanguage language)
            : base(definition, language)
        {
            DateTimeValue = value;
        }
    }

    [Serializable]
    public class DbMetadataDecimal : DbMetadata
    {
        private decimal? _decimalValue;

        public decimal? DecimalValue
        {
            get { return _decimalValue; }
            set
            {
                _decimalValue = value;
                UpdateStringValue();
            }
        }

        public override object Value
        {
            get { return DecimalValue; }
            set
            {
                if (value == null)
                {
                    DecimalValue = null;
                    return;
                }
                try
                {
                    // Example: both the string "12.5" and the int 12 convert. A non-numeric string
                    // raises FormatException, which is not the InvalidCastException caught below.
                    DecimalValue = Convert.ToDecimal(value);
                }
                catch (InvalidCastException)
                {
                    throw new InvalidCastException(string.Format("Failed to cast value '{0}' of type '{1}' to Decimal", value, value.GetType().FullName));
                }
            }
        }

        public DbMetadataDecimal()
        { }

        public DbMetadataDecimal(DbMetadataDefinition definition, decimal value, DbLanguage language)
            : base(definition, language)
        {
            // Assigned through the property, so StringValue is filled as well.
            DecimalValue = value;
        }

        public DbMetadataDecimal(DbMetadataDefinition definition, decimal value)
            : this(definition, value, null)
        { }
    }
}
