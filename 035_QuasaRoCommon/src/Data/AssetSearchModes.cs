namespace QuasaRo.Common.Data
{
	/// <summary>
	/// Any is 0, so it is the default value.
	/// </summary>
	public enum AssetSearchModes
	{
		/// <summary>
		///     Search for a match with any of the criteria
		/// </summary>
		Any,

		/// <summary>
		///     Search for a match with all criterias
		/// </summary>
		All
	}
}
