using QuasaRo.Client.Descriptors;
using QuasaRo.Common.Data;
using QuasaRo.Core.DataExchangePlugin.Models;

namespace QuasaRo.Core.InRiverPlugin.Models
{
	/// <summary>
	/// The data exchange media item (original width and height) with the original and the thumbnail the InRiver messages link to.
	/// </summary>
	[MediaItem(Populate = PopulateFields.Metadata)]
	public class InRiverMedia : DataExchangeMedia
	{
		public Media OriginalMedia { get; set; }

		public Thumbnail Thumbnail { get; set; }
	}
}
