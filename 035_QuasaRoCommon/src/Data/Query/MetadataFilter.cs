namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Filters media metadata
    /// </summary>
    [System.Serializable]
    public class MetadataFilter : IVFilter
    {

        /// <summary>
        /// Particular metadata to fetch. 
        /// </summary>
        public int? MetadataDefinitionId { get; set; }

        /// <summary>
        /// Filter metadata query with Name wildcard params
        /// </summary>
        public string Name { get; set; }


        /// <summary>
        /// Filter metadata query with SymbolKey
        /// (probably) return only one row
        /// </summary>
        public string SymbolKey { get; set; }


        /// <summary>
        /// Filter metadata query for certain metadata type (means type of the column in database)
        /// <remarks>In database value corresponds to Cmeta tables datatype column </remarks>
        /// </summary>
        public MetadataDefinitionTypes? MetadataDefinitionType { get; set; }



        /// <summary>
        /// Indicates whether alt text metadataquery is populated.
        /// If the value is true, alt text is populated and other metadatafilter values 
        ///     (eg. MetadataDefinitionId) do not apply in query.
        /// </summary>
        public bool IsAltText { get; set; }

        /// <summary>
        /// Indicates whether Title metadataquery is populated.
        /// If the value is true, title is populated and other metadatafilter values 
        ///     (eg. MetadataDefinitionId) do not apply in query.
        /// </summary>
        public bool IsTitle { get; set; }

        /// <summary>
        /// Indicates whether metadataquery is populated with metadatadefinitions defined in the vault of the MediaItem.
        /// </summary>
        public bool IsDefinedInVault { get; set; }


        /// <summary>
        /// If false, only rows where metadataitem indicated by IsAltText, IsTitle or MetadataDefinitionId, etc. values 
        /// is returned from the database and this metadataitem has value in database which is not null.
        /// True is not allowed.
        /// </summary>
        public bool? IsNull { get; set; }

        public MetadataFilter() { }

        /// <summary>
        /// Every filter field, SymbolKey included, is copied here; a field added later must be
        /// added here as well.
        /// </summary>
        protected MetadataFilter(MetadataFilter i)
            : base(i)
        {
            MetadataDefinitionId = i.MetadataDefinitionId;
            Name = i.Name;
            MetadataDefinitionType = i.MetadataDefinitionType;
            IsAltText = i.IsAltText;
            IsTitle = i.IsTitle;
            IsDefinedInVault = i.IsDefinedInVault;
            IsNull = i.IsNull;
            SymbolKey = i.SymbolKey;
        }

        /// <summary>
        /// Returns a MetadataFilter built by the copy constructor, with the base state copied too.
        /// </summary>
        public override object Clone()
        {
            return new MetadataFilter(this);
        }
    }
}
