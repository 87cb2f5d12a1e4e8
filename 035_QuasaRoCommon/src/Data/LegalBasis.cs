namespace QuasaRo.Common.Data
{
	/// <summary>
	/// The types of situations for processing personal data, that can lead up to certain legal rights
	/// </summary>
	public enum LegalBasis : byte
	{
		/// <summary>
		/// The user has agreed on receiving media.
		/// The user can use the UI or api to change consent.
		/// </summary>
		Consent=1,
		/// <summary>
		/// The service has a contract with the user, and the media is in the agreement.
		/// </summary>
		Agreement=2,
		/// <summary>
		/// The service has a legal obligation to serve this media.
		/// </summary>
		LegalObligation=3,
		/// <summary>
		/// To protect vital interests of the registrant
		/// </summary>
		ProtectRegistrantsVitalInterests=4,
		/// <summary>
		/// When the service is in public interest, lawful or public authority.
		/// </summary>
		PublicInterest=5,
		/// <summary>
		/// It is in the <a href="https://en.wikipedia.org/wiki/Legitimate_interest">legitimate interest</a> of the service to process this media.
		/// </summary>
		LegitimateInterest=6
	}
}
