/*
 * Metadata that holds unlimited-length text in its own field. Each assignment calls the base
 * UpdateStringValue, so the base string form stays in step. Unlike the 250-character cut made for
 * String targets in the extension conversions, no length limit is applied to this text.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbMetadataLongString : DbMetadata
{
    private string _longStringValue;

    public string LongStringValue
    {
        get
        {
            return _longStringValue;
        }
        set
        {
            _longStringValue = value;
            UpdateStringValue();
        }
    }

    public override object Value
    {
        get
        {
            return LongStringValue;
        }
        set
        {
            if (value == null)
            {
                LongStringValue = null;
                return;
            }
            try
            {
                // Convert.ToString is called without a format provider, so numbers and dates are
                // formatted with the current culture.
                LongStringValue = Convert.ToString(value);
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException($"Failed to cast value '{value}' of type '{value.GetType().FullName}' to String");
            }
        }
    }

    public DbMetadataLongString()
    {
    }

    public DbMetadataLongString(DbMetadataDefinition definition, string value, DbLanguage language)
        : base(definition, language)
    {
        LongStringValue = value;
    }

    public DbMetadataLongString(DbMetadataDefinition definition, string value)
        : this(definition, value, null)
    {
    }
}
