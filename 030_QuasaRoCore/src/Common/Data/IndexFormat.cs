namespace QuasaRo.Core.Common.Data
{
    /// <summary>
    /// The index format.
    /// </summary>
    public enum IndexFormat
    {
        /// <summary>
        /// The original file.
        /// </summary>
        Original,

        /// <summary>
        /// The small thumb nail.
        /// </summary>
        SmallThumb,

        /// <summary>
        /// The medium.
        /// </summary>
        MediumThumb,

        /// <summary>
        /// The large.
        /// </summary>
        LargeThumb,

        /// <summary>
        /// The very large.
        /// </summary>
        VeryLargeThumb
    }
}
