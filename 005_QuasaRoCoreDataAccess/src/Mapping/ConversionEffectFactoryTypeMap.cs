/*
 * Maps conversion effect factory types to the ConversionEffectFactoryTypes table, limiting column
 * lengths and requiring Name and Type.
 */
using System.Data.Entity.ModelConfiguration;
using QuasaRo.Core.Common.DbEntities;

namespace QuasaRo.Core.DataAccess.Mapping
{
    internal class ConversionEffectFactoryTypeMap : EntityTypeConfiguration<DbConversionEffectFactoryType>
    {
        public ConversionEffectFactoryTypeMap()
        {
            this.ToTable("ConversionEffectFactoryTypes");
            this.HasKey(x => x.ConversionEffectFactoryTypeId);

            this.Property(c => c.Name).HasMaxLength(250);
            this.Property(c => c.Type).HasMaxLength(2048);
            this.Property(c => c.Configuration).HasMaxLength(1073741822); //not more than 1 giga.

            // The required flags are set apart from the lengths above, and both settings apply to
            // the same properties.
            this.Property(c => c.Name).IsRequired();
            this.Property(c => c.Type).IsRequired();
        }
    }
}
