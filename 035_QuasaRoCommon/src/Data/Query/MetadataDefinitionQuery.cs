namespace QuasaRo.Common.Data.Query
{

    /// <summary>
    /// Constructs a query and returns a collection of metadata definitions.
    /// </summary>
    [System.Serializable]
    public class MetadataDefinitionQuery : IVQuery<MetadataDefinitionFilter>
    {
        #region private members

        /// <summary>
        /// Controls what is populated on the metadata definitions resulting from this query.
        /// </summary>
        private MetadataDefinitionPopulationQuery _populate;

        #endregion

        #region public members

        /// <summary>
        /// Determines what extra data is loaded for the metadata definitions returned by this query.
        /// Never returns null.
        /// </summary>
        public MetadataDefinitionPopulationQuery Populate { get { return _populate ?? (_populate = new MetadataDefinitionPopulationQuery()); } set { _populate = value; } }

        #endregion

        #region ctor

        /// <summary>
        /// Populate is created on first read, so it is never null when accessed through the
        /// property.
        /// </summary>
        public MetadataDefinitionQuery() { }

        #endregion
    }
}
