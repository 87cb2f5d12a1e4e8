/*
 * Maps scheduled jobs to the ScheduledJobs table, keyed by ScheduledJobId, with a required name
 * and type.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping {
	internal class ScheduledJobMap : EntityTypeConfiguration<DbScheduledJob> {
		public ScheduledJobMap() {
			ToTable("ScheduledJobs");

			HasKey(s => s.ScheduledJobId);

			Property(s => s.Name).HasMaxLength(50).IsRequired();

			Property(s => s.Type).HasMaxLength(2048).IsRequired();

			// Cron is optional, so a job row can have no cron expression; when set, it holds at
			// most 50 characters.
			Property(s => s.Cron).HasMaxLength(50).IsOptional();
		}
	}
}
