/*
 * Stores a named entry with a type name and configuration text, both kept as strings, under an
 * integer id; it has no conversion logic.
 */
using System;
using QuasaRo.Core.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbConversionEffectFactoryType
    {
        public int ConversionEffectFactoryTypeId { get; set; }

        public string Name { get; set; }

        public string Type { get; set;}

        public string Configuration { get; set; }

        public DbConversionEffectFactoryType()
        {
        }
    }
}
