namespace QuasaRo.Common.Data
{
	/// <summary>
	///     How to sort media
	/// </summary>
    public enum MediaItemSortOrders
	{
		/// <summary>
		///     No sort order
		/// </summary>
		None,

		/// <summary>
		///     Sort by name
		/// </summary>
		Name,

		/// <summary>
		///     Sort by name, decending.
		/// </summary>
		NameDecending,

		/// <summary>
		///     Sort by date added
		/// </summary>
		DateAdded,

		/// <summary>
		///     Sort by date added, decending
		/// </summary>
		DateAddedDecending,

		/// <summary>
		///     Sort by mediaitem id
		/// </summary>
		MediaItemId,

		/// <summary>
		///     Sort by mediaitem id, decending
		/// </summary>
		MediaItemIdDescending
	}
}
