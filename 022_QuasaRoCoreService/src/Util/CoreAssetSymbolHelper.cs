/*
 * Turns agreement and metadata database entities into symbols by passing their fields to the
 * AssetSymbolHelper base class. Metadata whose value counts as empty for its type adds no symbol.
 */
using QuasaRo.Common.Data;
using QuasaRo.Common.Util;
using QuasaRo.Core.Common.DbEntities;
using QuasaRo.Core.Common.Search;

namespace QuasaRo.Core.Service.Util
{
	public class CoreAssetSymbolHelper : AssetSymbolHelper
	{
		public CoreAssetSymbolHelper(ApiVersion apiVersion) : base(apiVersion)
		{
		}

		public void AddAgreement(DbAgreement agreement)
		{
			base.AddAgreementSymbol(agreement.ValidToDate, agreement.AgreementIdentifier, agreement.LegalBasis);
		}

		public void AddMetadata(DbMetadataDefinition metadataDefinition, IIndexableMetadata metadata)
		{
			// Each type has its own emptiness test: false booleans and zero integers count as
			// empty, like missing dates and numbers and blank strings. Types not listed here are
			// always added.
			switch (metadataDefinition.MetadataType)
			{
				case MetadataTypes.Boolean:
					if (!metadata.BooleanValue.GetValueOrDefault()) return;
					break;
				case MetadataTypes.DateTime:
					if (!metadata.DateValue.HasValue) return;
					break;
				case MetadataTypes.Decimal:
					if (!metadata.DoubleValue.HasValue) return;
					break;
				case MetadataTypes.Integer:
					if (metadata.IntegerValue.GetValueOrDefault() == 0) return;
					break;
				case MetadataTypes.LongString:
				case MetadataTypes.String:
					if (string.IsNullOrWhiteSpace(metadata.Value)) return;
					break;
			}

			var key = metadataDefinition.SymbolKey;
			var displayName = metadataDefinition.Name;
			// The string Value is passed for every type, even where the check above looked at a
			// typed field.
			var value = metadata.Value;

			base.AddMetadataSymbol(key, displayName, value);
		}
	}
}
