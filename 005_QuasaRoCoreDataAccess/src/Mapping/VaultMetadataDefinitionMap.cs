/*
 * Maps vault-to-metadata-definition links to a table whose composite key of both ids allows each
 * pairing only once.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {
	internal class VaultMetadataDefinitionMap : EntityTypeConfiguration<DbVaultMetadataDefinition> {
		/// <summary>
		/// Public constant, so the table name can be read from outside this mapping.
		/// </summary>
		public const string TableName = "VaultMetadataDefinitions";
		public VaultMetadataDefinitionMap() {
			ToTable(TableName);

			HasKey(m => new {m.VaultId, m.MetadataDefinitionId});
		}
	}

}
