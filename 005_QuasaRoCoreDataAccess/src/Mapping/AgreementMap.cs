/*
 * Maps DbAgreement to the Agreements table and links it to its files, with three string columns
 * capped at 255 characters.
 */
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;

	public class AgreementMap : EntityTypeConfiguration<DbAgreement>
	{
		public AgreementMap()
		{
			// Primary Key
			this.ToTable("Agreements");
			this.HasKey(a => a.Id);

			// Properties			
			// Primary Key
			this.Property(m => m.Id).IsRequired();
			this.Property(m => m.DateCreated).IsRequired();
			this.Property(m => m.AgreementIdentifier).IsRequired();
			// Relationships
			this.HasMany(a => a.AgreementFiles).WithOptional().HasForeignKey(m => m.AgreementId);
			this.Property(a => a.AgreementIdentifier)
				.HasMaxLength(255);
			this.Property(a => a.Comment)				
				.HasMaxLength(255);
			this.Property(a => a.DocumentLink)				
				.HasMaxLength(255);
		}
	}
}
