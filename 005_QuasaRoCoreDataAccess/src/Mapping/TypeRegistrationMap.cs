/*
 * Maps type registrations to the TypeRegistrations table, keyed by Id, with a required type name.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {

	internal class TypeRegistrationMap : EntityTypeConfiguration<DbTypeRegistration> {
		public TypeRegistrationMap() {
			ToTable("TypeRegistrations");

			HasKey(t=> t.Id);

			Property(t => t.Type).IsRequired().HasMaxLength(2048);
			// No IsRequired here, so Configuration may be null, and holds at most 4000 characters.
			Property(t => t.Configuration).HasMaxLength(4000);
		}
	}
}
