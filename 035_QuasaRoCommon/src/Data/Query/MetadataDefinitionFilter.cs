namespace QuasaRo.Common.Data.Query
{
    [System.Serializable]
    public class MetadataDefinitionFilter : IVFilter
    {
        /// <summary>
        /// Which metadata definition(metadata column) to return.
        /// Corresponds to the cmeta tables id in database
        /// </summary>
        public int[] Id { get; set; }


        /// <summary>
        /// Filter metadata query for certain metadata type (means type of the column in database)
        /// <remarks>In database value corresponds to Cmeta tables datatype column </remarks>
        /// </summary>
        public MetadataDefinitionTypes? MetadataDefinitionType { get; set; }


        /// <summary>
        /// Filter metadata query for certain metadata type (link, datetime, boolean, etc...)
        /// <remarks>In database value corresponds to Cmeta tables metatype column</remarks>
        /// </summary>
        public MetadataTypes? MetadataType { get; set; }



        public MetadataDefinitionFilter() { }

        /// <summary>
        /// Id is an array assigned by reference, so both filters share it; changing an element in
        /// one shows up in the other.
        /// </summary>
        protected MetadataDefinitionFilter(MetadataDefinitionFilter i)
            : base(i)
        {
            //shallow copy is fine for primitive types
            Id = i.Id;
            MetadataDefinitionType = i.MetadataDefinitionType;
            MetadataType = i.MetadataType;
        }

        /// <summary>
        /// Clone calls the protected copy constructor, which also copies the base filter state.
        /// </summary>
        public override object Clone()
        {
            return new MetadataDefinitionFilter(this);
        }
    }
}
