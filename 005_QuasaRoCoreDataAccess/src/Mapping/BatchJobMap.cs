/*
 * Maps DbBatchJob to the BatchJobs table, with Type capped at 2048 characters.
 */
namespace QuasaRo.Core.DataAccess.Mapping
{
	using System.Data.Entity.ModelConfiguration;

	using QuasaRo.Core.Common.DbEntities;

	internal class BatchJobMap : EntityTypeConfiguration<DbBatchJob>
	{
		public BatchJobMap()
		{
			this.ToTable("BatchJobs");
			this.HasKey(c => c.Id);
			this.Property(c => c.Type).HasMaxLength(2048);
		}
	}
}
