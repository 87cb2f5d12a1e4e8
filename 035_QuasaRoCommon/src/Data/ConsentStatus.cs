namespace QuasaRo.Common.Data
{
	/// <summary>
	/// The status a user can have for a relation on an <see cref="IConsentAgreement"/>
	/// </summary>
	public enum ConsentStatus
	{
		/// <summary>
		/// No consent have been set
		/// </summary>
		NotSet = 0,

		/// <summary>
		/// The user has agreed on the <see cref="IConsentAgreement"/>
		/// </summary>
		Agreed = 1,

		/// <summary>
		/// The user has disagreed on the <see cref="IConsentAgreement"/>
		/// </summary>
		Disagreed = 2
	}
}
