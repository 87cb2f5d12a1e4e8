/*
 * Holds one effect of a media conversion format; RunOrder places it among that format's effects.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaConversionEffect
    {
        public int MediaConversionFormatId { get; set; }
        public int ConversionEffectFactoryTypeId { get; set; }
        public int RunOrder { get; set; }
        public string Configuration { get; set; }
    }
}
