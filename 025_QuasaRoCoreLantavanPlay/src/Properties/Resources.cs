namespace QuasaRo.Core.Lantavan.Play.Properties
{
    /// <summary>
    /// Texts shown for conversions and for the storage's hour quota.
    /// </summary>
    internal static class Resources
    {
        internal static string AudioAnalysisInProgress => "Audio analysis in progress";

        internal static string ConversionInProgress => "The video conversion is in progress";

        /// <summary>{0}: percent of the video hours used; {1}: storage id.</summary>
        internal static string StorageInfo => "{0}% of the video hours of storage {1} are used.";

        /// <summary>{0}: percent used; {1}: storage id; {2}: contact address.</summary>
        internal static string StorageNearCapacityWarning => "{0}% of the video hours of storage {1} are used: no more videos can be uploaded. Contact us to extend the plan: {2}";

        /// <summary>{0}: storage id; {1}: contact address.</summary>
        internal static string StoragePassedCapacityWarning => "The video hours of storage {0} are used up: no more videos can be uploaded. Contact us to extend the plan: {1}";
    }
}
