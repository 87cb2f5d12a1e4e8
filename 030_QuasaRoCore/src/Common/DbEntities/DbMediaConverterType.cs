/*
 * Stores one media converter entry: its type name, an optional Priority and its Settings text.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaConverterType
    {
        public int MediaConverterTypeId { get; set; }
        public string Type { get; set; }
        public int? Priority { get; set; }
        public string Settings { get; set; }
    }
}
