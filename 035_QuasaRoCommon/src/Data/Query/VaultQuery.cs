using System;

namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Constructs a query and returns a ormed collection of vaults.
    /// </summary>
    [Serializable]
    public class VaultQuery : IVQuery<VaultFilter>
    {
        /// <summary>
        /// Controls what is populated on the <see cref="VaultInformation"/> instances resulting from this query.
        /// </summary>
        private VaultPopulationQuery _populate;

        /// <summary>
        /// Determines what extra data is loaded for the <see cref="VaultInformation"/> instances returned by this query.
        /// Never returns null.
        /// </summary>
        public VaultPopulationQuery Populate { get { return _populate ?? (_populate = new VaultPopulationQuery()); } set { _populate = value; } }
    }
}
