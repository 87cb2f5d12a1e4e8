/*
 * Media item type that maps the ImageWidth and ImageHeight number metadata fields onto integer
 * properties and requests metadata population.
 */
using QuasaRo.Client.Descriptors;
using QuasaRo.Common.Data;

namespace QuasaRo.Core.DataExchangePlugin.Models
{
	[MediaItem(Populate = PopulateFields.Metadata)]
	public class DataExchangeMedia : MediaItem
	{
		[Metadata(Name = "ImageWidth", Type = MetadataDefinitionTypes.Number)]
		public int OriginalWidth { get; set; }

		[Metadata(Name = "ImageHeight", Type = MetadataDefinitionTypes.Number)]
		public int OriginalHeight { get; set; }
	}
}
