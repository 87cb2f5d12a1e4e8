/*
 * Maps media analyser types to the MediaAnalyserTypes table, keyed by MediaAnalyserTypeId.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class MediaAnalyserTypeMap : EntityTypeConfiguration<DbMediaAnalyserType>
    {
        public MediaAnalyserTypeMap()
        {
            this.ToTable("MediaAnalyserTypes");
            this.HasKey(x => x.MediaAnalyserTypeId);

            // This uses the same 2048-character cap as the converter and effect factory Type
            // columns.
            this.Property(t => t.Type).HasMaxLength(2048);

        }
    }
}
