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
        VeryLargeThumb,

        /// <summary>
        /// The 400 pixel wide format.
        /// </summary>
        W400 = LargeThumb,
        Square35,
        Square50,
        Square75,
        MediumImageJpg

    }
}
