namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Identifies agreements for users
	/// </summary>
    public interface IConsentUserAgreementKey
	{
		/// <summary>
		///     Id of the <see cref="IUser" />
		/// </summary>
		int ConsentUserId { get; set; }

        /// <summary>
        ///     Id of the <see cref="Agreement" />
        /// </summary>
		int ConsentAgreementId { get; set; }

	}
}
