/*
 * Metadata that holds a nullable integer. Every write, through IntegerValue or Value, calls the
 * base UpdateStringValue so the base string form follows the integer.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbMetadataInteger : DbMetadata
{
    private int? _integerValue;

    public int? IntegerValue
    {
        get
        {
            return _integerValue;
        }
        set
        {
            _integerValue = value;
            UpdateStringValue();
        }
    }

    public override object Value
    {
        get
        {
            return IntegerValue;
        }
        set
        {
            // Null clears the value instead of going to Convert.ToInt32, which would turn null
            // into 0.
            if (value == null)
            {
                IntegerValue = null;
                return;
            }
            try
            {
                // Convert.ToInt32 parses numeric strings and rounds fractional numbers to even, so
                // 2.5 gives 2 and 3.5 gives 4. Only InvalidCastException is rewrapped, and
                // FormatException and OverflowException pass through unchanged.
                IntegerValue = Convert.ToInt32(value);
            }
            catch (InvalidCastException)
            {
                throw new InvalidCastException($"Failed to cast value '{value}' of type '{value.GetType().FullName}' to Int32");
            }
        }
    }

    public DbMetadataInteger()
    {
    }

    public DbMetadataInteger(DbMetadataDefinition definition, int value)
        : this(definition, value, null)
    {
    }

    public DbMetadataInteger(DbMetadataDefinition definition, int value, DbLanguage language)
        : base(definition, language)
    {
        IntegerValue = value;
    }
}
