namespace QuasaRo.Common.Data
{
	/// <summary>
	/// The state of agreement for a relation between a user and an <see cref="IConsentAgreement"/>
	/// </summary>
	/// <remarks>this is marked as flag so that we can treat it together with <see cref="AgreementSymbolStates"/>, which is not a flag </remarks>
	[System.Flags]
	public enum AgreementState
	{
		/// <summary>
		/// Awaiting is zero, so HasFlag(Awaiting) is always true. Test for it with equality
		/// instead.
		/// </summary>
		Awaiting = 0,
		Agreed=1,
		Disagreed = 2,
		Expired = 4,
		/// <summary>
		/// Combined values are bitwise ORs: 5 = Agreed|Expired, 9 = Agreed|SoonExpired, 6 =
		/// Disagreed|Expired, 10 = Disagreed|SoonExpired.
		/// </summary>
		AgreedButExpired=5,
		SoonExpired = 8,
		AgreedButSoonExpired=9,
		DisagreedAndExpired = 6,
		DisagreedAndSoonExpired = 10,
		Removed = 16,
	}
}
