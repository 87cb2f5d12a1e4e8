/*
 * Maps DbCategory to the Categories table as a self-referencing tree.
 */
namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;

	using QuasaRo.Core.Common.DbEntities;

	internal class CategoryMap : EntityTypeConfiguration<DbCategory>
	{
		public CategoryMap()
		{
			this.ToTable("Categories");
			this.HasKey(c => c.CategoryId);
			// Children point to their parent through a nullable ParentCategoryId, so top-level
			// categories have no parent.
			this.HasMany(c => c.Categories).WithOptional().HasForeignKey(c => c.ParentCategoryId);
			this.Property(c => c.Name).HasMaxLength(255);
		}
	}
}
