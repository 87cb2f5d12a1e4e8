/*
 * Pairs a property with its metadata query and its definition id; the factory treats an id of 0 as
 * unmatched.
 */
using QuasaRo.Common.Data.Query;

namespace QuasaRo.Client.Descriptors
{
    public class MetadatMapping : PropertyMapping
    {
        public MetadataQuery MetadataQuery { get; set; }

        public int MetadataDefinitionId { get; set; }
    }
}
