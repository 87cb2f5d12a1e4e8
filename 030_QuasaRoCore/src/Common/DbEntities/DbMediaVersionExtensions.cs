using QuasaRo.Common.Data;

namespace QuasaRo.Core.Common.DbEntities
{
    public static class DbMediaVersionExtensions
    {
        /// <summary>
        /// The version's content has been analysed (metadata read).
        /// </summary>
        public static bool IsAnalysed(this DbMediaVersion mediaVersion)
        {
            return (mediaVersion.State & MediaItemStates.MetadataAnalyzed) == MediaItemStates.MetadataAnalyzed;
        }

        /// <summary>
        /// The version's original content has been stored in its media storage.
        /// </summary>
        public static bool IsStored(this DbMediaVersion mediaVersion)
        {
            return (mediaVersion.State & MediaItemStates.OriginalContentStored) == MediaItemStates.OriginalContentStored;
        }
    }
}
