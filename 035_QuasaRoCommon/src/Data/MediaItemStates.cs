using System;

namespace QuasaRo.Common.Data
{
	/// <summary>
	///     Life cycle states for MediaItem
	/// </summary>
	[Flags]
    public enum MediaItemStates
	{
		/// <summary>
		///		Media is just created in core
		/// </summary>
		CreatedInCore = 0x0,
		/// <summary>
		///     State indicating that the incoming/stored media has been analyzed
		/// </summary>
		MetadataAnalyzed = 1,

		/// <summary>
		///     State indicating that the original media is saved
		/// </summary>
		OriginalContentStored = 2,

		/// <summary>
		///     A combination of both analysed and original content stored
		/// </summary>
		AnalyzedAndStored = 3,

		/// <summary>
		///     Metadatainformation is organized
		/// </summary>
		MetadataOrganized = 4,

		/// <summary>
		///     The media is now ready to be used by the media renderer and used in the object lists.
		/// </summary>
		MediaReadyToUse = 7,

		/// <summary>
		///     Processing of the media failed
		/// </summary>
		Failed = 8,

		/// <summary>
		///     Every state flag (any state)
		/// </summary>
		All = 15
	}
}
