namespace QuasaRo.Common.Data.Query
{
    /// <summary>
    /// Id null means the filter does not pick one particular vault.
    /// </summary>
    [System.Serializable]
    public class VaultFilter : IVFilter
    {

        /// <summary>
        /// Specific vault to fetch.
        /// </summary>
        public int? Id { get; set; }

        /// <summary>
        /// When <see cref="IVQuery{TFilter}.ForUser"/> is set, this will be used to
        /// filter out any vault where users access is not equal or higher than this criteria.
        /// See <see cref="VaultInformation"/> to see how the information will actually be populated.
        /// </summary>
        public VaultRoles UserMinAccess { get; set; }




        public VaultFilter() { }
        /// <summary>
        /// Copies Id and UserMinAccess as well as the base filter state.
        /// </summary>
        protected VaultFilter(VaultFilter i) : base(i)
        {
            Id = i.Id;
            UserMinAccess = i.UserMinAccess;
        }

        public override object Clone()
        {
            return new VaultFilter(this);
        }
    }
}
