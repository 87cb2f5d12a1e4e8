namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Constructs a query and than generates a sql or query or collection of media items.
    /// </summary>
    /// <remarks>
    /// Always remember to create copy-constructors when adding fields!
    /// </remarks>
    [System.Serializable]
    public class MediaItemQuery : IVQuery<MediaItemFilter>
    {
        #region private members

        /// <summary>
        /// Controls what is populated on the <see cref="MediaItem"/> instances resulting from this query.
        /// </summary>
        private MediaItemPopulationQuery _populate;
        /// <summary>
        /// This property is not behind the lazy initializer and may be null.
        /// </summary>
        public string MediaUrlBase { get; set; }

        #endregion

        #region public members

        /// <summary>
        /// Determines what extra data is loaded for the <see cref="MediaItem"/> instances returned by this query.
        /// Never returns null.
        /// </summary>
        public MediaItemPopulationQuery Populate { get { return _populate ?? (_populate = new MediaItemPopulationQuery()); } set { _populate = value; } }

        #endregion

        #region ctor

        /// <summary>
        /// Populate is created on first read, so a new query loads nothing extra until flags are
        /// set.
        /// </summary>
        public MediaItemQuery() { }

        #endregion
    }

}
