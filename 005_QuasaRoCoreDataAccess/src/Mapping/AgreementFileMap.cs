/*
 * Tells Entity Framework how DbAgreementFile maps to the AgreementFiles table, with Id as key and
 * FileName and Data required.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;

	public class AgreementFileMap : EntityTypeConfiguration<DbAgreementFile>
	{
		public AgreementFileMap()
		{

			// Primary Key
			this.ToTable("AgreementFiles");
			this.HasKey(a => a.Id);

			// Properties
			// Primary Key
			this.Property(m => m.Id).IsRequired();   

			// Computed means EF never writes Size on insert or update and reads the database's
			// value back after saving.
			this.Property(m => m.Size).HasDatabaseGeneratedOption(System.ComponentModel.DataAnnotations.Schema.DatabaseGeneratedOption.Computed);
			this.Property(m => m.FileName).IsRequired();
			this.Property(m => m.Data).IsRequired();

			this.Property(a => a.FileName)				
				.HasMaxLength(255);
		}
	}
}
