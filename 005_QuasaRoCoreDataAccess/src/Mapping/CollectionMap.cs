/*
 * Maps DbCollection to the Collections table, with Name capped at 255 characters.
 */
namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;

	using QuasaRo.Core.Common.DbEntities;

	internal class CollectionMap : EntityTypeConfiguration<DbCollection>
	{
		public CollectionMap()
		{
			this.ToTable("Collections");
			this.HasKey(c => c.Id);
			this.Property(c => c.Name).HasMaxLength(255);
		}
	}
}
