namespace QuasaRo.Common.Data
{
	/// <summary>
	///     How the AssetSearchQuery should interpret the query
	/// </summary>
	public enum AssetSearchQueryTypes
	{
		/// <summary>
		///     Simple query mode, letting SQL find any simple matches
		/// </summary>
		Simple,

		/// <summary>
		///     Lucene query mode, letting SQL apply a "proper" lucene query
		/// </summary>
		Lucene,

		/// <summary>
		///     Wildcardsearch. Find simple matches, and adds a wildcard to the end of each word
		/// </summary>
		Wildcard
	}
}
