namespace QuasaRo.Common
{
	/// <summary>
	///     Constants used around the library.
	/// </summary>
	public static class Constants
	{
		/// <summary>
		///     Key of the published media cache
		/// </summary>
		public const string PublishedMediaKey = "publishedmedia";

		/// <summary>
		///     Key of the internal media cache
		/// </summary>
		public const string InternalMediaKey = "media";

		/// <summary>
		/// String marker value shared between callers.
		/// </summary>
		public const string NoPublishDetailsExists = "NoPublishDetailsExists";
	}
}
