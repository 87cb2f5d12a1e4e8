namespace QuasaRo.Common.Data
{
    /// <summary>
    /// Keys of metadata entries that the system fills in. The constant names do not always match
    /// their string values.
    /// </summary>
    public static class SystemMetadata
    {
        /// <summary>
        /// Sin String number Width pixels 
        /// </summary>
        public const string Width = "ImageWidth";

        /// <summary>
        /// Sin String number Height pixels 
        /// </summary>
        public const string Height = "ImageHeight";

        /// <summary>
        /// Sin String Mimetype (.png). No dot. 
        /// </summary>
        public const string FileExtension = "FileExtension";

        /// <summary>
        /// Sin Integer Size in bytes 
        /// </summary>
        public const string FileSize = "FileSize";

        /// <summary>
        /// Sin Decimal Length in seconds 
        /// </summary>
        public const string Duration = "Duration";

        /// <summary>
        /// Area of interest 
        /// </summary>
        public const string AreaOfInterest = "AreaOfInterest";

        /// <summary>
        /// Azure Image Analysis 
        /// </summary>
        public const string AzureImageAnalysis = "AzureImageAnalysis";

        /// <summary>
        /// Synchronized media info 
        /// </summary>
        public const string SynchronizedMediaInfo = "VaultSyncOriginalMediaItemInfo";

        /// <summary>
        /// Keys for technical audio and video properties read from the media.
        /// </summary>
        public const string AudioBitrate = "AudioBitrate";
        public const string AudioChannels = "AudioChannels";
        public const string AudioSamplingRate = "AudioSamplingRate";

        public const string VideoBitrate = "VideoBitrate";

        // InRiver
        public const string Tags = "Tags";
        public const string Description = "Description";
    }
}
