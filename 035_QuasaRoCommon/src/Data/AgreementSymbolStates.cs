namespace QuasaRo.Common.Data
{
	/// <summary>
	/// Symbol states used for cumulatively represent states in a collection. (not to be mixed with <see cref="AgreementState"/>
	/// </summary>
	public enum AgreementSymbolStates
	{
		/// <summary>
		/// Plain sequential values, not flags, so they must not be combined with OR.
		/// </summary>
		Unknown=0,
		Valid=1,
		ValidButSoonInvalid = 2,
		NotSet=3,
		Invalid = 4,
		Mixed=5,
	}
}
