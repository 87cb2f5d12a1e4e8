using System;

namespace QuasaRo.Common.Data
{
	/// <summary>
	///     What states a media vault item (<see cref="IAsset" />) can have
	/// </summary>
	[Flags]
	public enum AssetStates
	{
		/// <summary>
		///     No state
		/// </summary>
		None = 0,

		/// <summary>
		///     Media is shared with the user or his/hers groups
		/// </summary>
		MediaShared = 1,

		/// <summary>
		///     Media is identified as "published", which is a special state meaning the media is published.
		/// </summary>
		MediaPublished = 2
	}
}
