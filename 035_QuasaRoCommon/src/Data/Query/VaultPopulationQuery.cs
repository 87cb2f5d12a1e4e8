using System;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// All flags default to false, so nothing extra is loaded unless one is set.
    /// </summary>
    [Serializable]
    public class VaultPopulationQuery
    {

        /// <summary>
        /// Indicates whether users can fetch access and clear cache rights information about the vault
        /// </summary>
        /// <remarks>
        /// When search/fetch vaults can useful for the vaults which are not related to active session.
        /// </remarks>
        public bool AccessList { get; set; }

        /// <summary>
        /// Indicates whether metadata definitions are fetched
        /// </summary>
        public bool MetadataDefinitions { get; set; }

        /// <summary>
        /// Indicates whether current user's role is fetched
        /// </summary>
        public bool CurrentUserRole { get; set; }
    }
}
