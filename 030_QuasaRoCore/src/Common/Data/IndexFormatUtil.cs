namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The media format util.
    /// </summary>
    public static class IndexFormatUtil
    {
        /// <summary>
        /// The width of the small thumb nail.
        /// </summary>
        public const int SmallThumbWidth = 200;
        /// <summary>
        /// The medium thumb nail width.
        /// </summary>
        public const int MediumThumbWidth = 300;
        /// <summary>
        /// The large thumb nail width.
        /// </summary>
        public const int LargeThumbWidth = 400;
        /// <summary>
        /// The very large thumb nail width.
        /// </summary>
        public const int VeryLargeThumbWidth = 1200;
    }
}
