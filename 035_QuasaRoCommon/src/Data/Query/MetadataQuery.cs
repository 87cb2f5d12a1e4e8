/*
 * A query over media metadata that is filtered by MetadataFilter. Its typed Clone copies it
 * through the base copy constructor and is also exposed through ICloneable.
 */
using System;

namespace QuasaRo.Common.Data.Query
{

    /// <summary>
    /// Constructs a query for media metadata.
    /// </summary>
    [Serializable]
    public class MetadataQuery : IVQuery<MetadataFilter>, ICloneable
    {

        #region ctor

        public MetadataQuery() { }
        private MetadataQuery(MetadataQuery metadataQuery) : base(metadataQuery) { }

        #endregion

        public MetadataQuery Clone()
        {
            return new MetadataQuery(this);
        }

        object ICloneable.Clone()
        {
            return Clone();
        }
    }
}
