/*
 * Stores a type name with a nullable priority under an integer id.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMediaAnalyserType
    {
        public int MediaAnalyserTypeId { get; set; }

        public string Type { get; set; }

        public int? Priority { get; set; }
    }
}
