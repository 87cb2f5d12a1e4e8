/*
 * Metadata whose text lives directly in the base StringValue, with no separate field. Non-string
 * values are converted with Convert.ToString under the current culture, and null stays null.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities;

[Serializable]
public class DbMetadataString : DbMetadata
{
	public override object Value
	{
		get
		{
			return StringValue;
		}
		set
		{
			if (value == null)
			{
				StringValue = null;
				return;
			}
			try
			{
				StringValue = Convert.ToString(value);
			}
			catch (InvalidCastException)
			{
				throw new InvalidCastException($"Failed to cast value '{value}' of type '{value.GetType().FullName}' to String");
			}
		}
	}

	public DbMetadataString()
	{
	}

	public DbMetadataString(DbMetadataDefinition definition, string value, DbLanguage language)
		: base(definition, language)
	{
		StringValue = value;
	}

	public DbMetadataString(DbMetadataDefinition definition, string value)
		: this(definition, value, null)
	{
	}
}
