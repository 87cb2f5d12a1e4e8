/*
 * Maps DbAuditHistory to its table for Entity Framework and prepares SqlBulkCopy to write rows in
 * bulk into the same table. The constant table name keeps both paths on the same target.
 */
namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;
	using System.Data.SqlClient;

	using QuasaRo.Core.Common.DbEntities;

	internal class AuditHistoryMap : EntityTypeConfiguration<DbAuditHistory>
	{
		internal const string TableName = "AuditHistory";

		public AuditHistoryMap()
		{
			this.ToTable(TableName);
			this.HasKey(c => c.Id);
			this.Property(c => c.Table).HasMaxLength(255);
			this.Property(c => c.Key1).IsRequired();
			this.Property(c => c.Key2).IsOptional();
			this.Property(c => c.Description).IsOptional().HasMaxLength(255);
			this.Property(c => c.ChangedByUsername).HasMaxLength(255);
			this.Property(c => c.ChangedByConsentUserId).IsOptional();
			this.Property(c => c.ChangedByIp).HasMaxLength(255).IsOptional();
			this.Property(c => c.OldData).IsOptional().IsMaxLength();
			this.Property(c => c.NewData).IsOptional().IsMaxLength();
		}

		/// <summary>
		/// Each mapping pairs a source column with the destination column of the same name. The
		/// source must supply every listed name. Id, Date and Operation are copied from the source
		/// too, though the EF map above does not configure them.
		/// </summary>
		public static void ConfigureBulkCopyOperation(SqlBulkCopy copy)
		{
			copy.DestinationTableName = TableName;
			copy.ColumnMappings.Add("ChangedByConsentUserId", "ChangedByConsentUserId");
			copy.ColumnMappings.Add("ChangedByIp", "ChangedByIp");
			copy.ColumnMappings.Add("ChangedByUsername", "ChangedByUsername");
			copy.ColumnMappings.Add("Date", "Date");
			copy.ColumnMappings.Add("Description", "Description");
			copy.ColumnMappings.Add("Id", "Id");
			copy.ColumnMappings.Add("Key1", "Key1");
			copy.ColumnMappings.Add("Key2", "Key2");
			copy.ColumnMappings.Add("NewData", "NewData");
			copy.ColumnMappings.Add("OldData", "OldData");
			copy.ColumnMappings.Add("Operation", "Operation");
			copy.ColumnMappings.Add("Table", "Table");
		}
	}
}
