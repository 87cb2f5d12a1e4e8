/*
 * Links a source metadata definition to a target definition, with a Priority value for each link.
 */
using System;

namespace QuasaRo.Core.Common.DbEntities
{
    [Serializable]
    public class DbMetadataDefinitionMapping
    {
        public int SourceMetadataDefinitionId { get; set; }
        public int TargetMetadataDefinitionId { get; set; }
        public int Priority { get; set; }
    }
}
