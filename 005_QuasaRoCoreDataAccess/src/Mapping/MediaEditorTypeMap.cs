/*
 * Entity Framework mapping for DbMediaEditorType: table MediaEditorTypes, key MediaEditorTypeId,
 * and a Type column capped at 2048 characters that holds assembly-qualified type names.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    public class MediaEditorTypeMap : EntityTypeConfiguration<DbMediaEditorType>
    {
        public MediaEditorTypeMap()
        {
            ToTable("MediaEditorTypes");

            HasKey(d => d.MediaEditorTypeId);
            Property(t => t.Type).HasMaxLength(2048);
        }
    }
}
